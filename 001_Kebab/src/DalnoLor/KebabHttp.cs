/*
 * Runs a Kestrel/ASP.NET web server. Its routes are first registered into static lists: GET
 * handlers, three kinds of POST handler, static asset mounts and raw WebSocket path prefixes. Run
 * then builds a pipeline in a fixed order: compression, WebSockets, the per-request context scope,
 * audit, the guard, WebSocket prefix interception, static mounts, mapped routes, and finally the
 * fallback or a 404. GET/POST routes and static mounts are mapped once, when Run builds the app,
 * while the guard, fallback and WebSocket prefixes are read on every request. Dispatch runs the
 * same GET/POST lists in process against a synthetic context. HTTPCtx and its wrappers give
 * handlers a small request/response API, and the remaining static helpers write JSON and parse
 * queries and bodies.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Net;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace Kebab.DalnoLor;

public static class KebabHttp
{
    /// <summary>
    /// Wraps one HttpContext for handlers. Each construction makes fresh request and response
    /// wrappers, so the cached body and the remembered status and content type belong to that one
    /// instance only.
    /// </summary>
    public sealed class HTTPCtx
    {
        public HttpRequestCompat Request { get; }
        public HTTPResponse Response { get; }
        public HttpContext Underlying { get; }

        internal HTTPCtx(HttpContext httpCtx)
        {
            Underlying = httpCtx;
            Request = new HttpRequestCompat(httpCtx.Request);
            Response = new HTTPResponse(httpCtx.Response);
        }
    }

    public sealed class HttpRequestCompat
    {
        private readonly HttpRequest _request;
        /// <summary>
        /// Stays null until Body is first read, and afterwards holds the bytes every later read
        /// returns.
        /// </summary>
        private byte[]? _body;

        internal HttpRequestCompat(HttpRequest request)
        {
            _request = request;
        }

        /// <summary>
        /// The path without the query string, or "/" when the request has none.
        /// </summary>
        public string LocalPath => _request.Path.Value ?? "/";
        public string Method => _request.Method ?? "GET";
        /// <summary>
        /// Drops the leading '?', so "?a=1&amp;b=2" becomes "a=1&amp;b=2"; with no query the result
        /// is an empty string.
        /// </summary>
        public string Query => _request.QueryString.HasValue ? _request.QueryString.Value!.TrimStart('?') : "";
        public string RawUrl => LocalPath + (_request.QueryString.HasValue ? _request.QueryString.Value : "");
        public string ContentType => _request.ContentType ?? "";

        /// <summary>
        /// Reads the whole request stream once, blocking on the async copy, and caches the result.
        /// Any exception caches an empty array, so later reads also see no body. Because the copy
        /// advances the stream, code that reads the underlying request body afterwards should use
        /// this cache instead.
        /// </summary>
        public byte[] Body
        {
            get
            {
                if (_body != null) return _body;
                if (_request.Body is null) return _body = Array.Empty<byte>();
                try
                {
                    using var ms = new MemoryStream();
                    _request.Body.CopyToAsync(ms).GetAwaiter().GetResult();
                    return _body = ms.ToArray();
                }
                catch
                {
                    return _body = Array.Empty<byte>();
                }
            }
        }

        /// <summary>
        /// Several values for one header come back joined with commas by StringValues. A header
        /// that is present but empty counts as absent, and value is null whenever the result is
        /// false.
        /// </summary>
        public bool TryGetHeader(string name, out string value)
        {
            if (_request.Headers.TryGetValue(name, out var values))
            {
                value = values.ToString();
                return !string.IsNullOrEmpty(value);
            }
            value = null!;
            return false;
        }

        /// <summary>
        /// Decodes the cached body as UTF-8 and returns an empty string for an empty body.
        /// </summary>
        public string BodyText()
        {
            var b = Body;
            return b.Length == 0 ? "" : Encoding.UTF8.GetString(b);
        }
    }

    /// <summary>
    /// Remembers the status and content type locally and pushes them to the ASP.NET response only
    /// while its headers can still change. This lets a handler set them in any order before the
    /// first write.
    /// </summary>
    public sealed class HTTPResponse
    {
        private readonly HttpResponse _response;
        /// <summary>
        /// Defaults to 200. The getter returns this remembered value even when the live response
        /// has already started with a different code.
        /// </summary>
        private int _statusCode = 200;
        private string _contentType = "";

        internal HTTPResponse(HttpResponse response)
        {
            _response = response;
        }

        public IHeaderDictionary Headers => _response.Headers;
        public bool HasStarted => _response.HasStarted;
        public HttpResponse Underlying => _response;

        public int StatusCode
        {
            get => _statusCode;
            // The value is always stored, but it reaches the live response only before headers are
            // sent. A later set changes only what the getter reports.
            set
            {
                _statusCode = value;
                if (!_response.HasStarted)
                    _response.StatusCode = value;
            }
        }

        public string ContentType
        {
            get => _contentType;
            // Null is stored as an empty string, and an empty value is never pushed, so the live
            // response keeps whatever content type it already had.
            set
            {
                _contentType = value ?? "";
                if (!_response.HasStarted && !string.IsNullOrEmpty(_contentType))
                    _response.ContentType = _contentType;
            }
        }

        public void Write(byte[] buffer)
        {
            Write(buffer, 0, buffer?.Length ?? 0);
        }

        /// <summary>
        /// Before the first byte, the stored status and content type are copied to the live
        /// response, because headers freeze once body writing starts. A null buffer or a count of
        /// zero still applies them but writes nothing. The write blocks on the async call.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (!_response.HasStarted)
            {
                _response.StatusCode = _statusCode;
                if (!string.IsNullOrEmpty(_contentType))
                    _response.ContentType = _contentType;
            }
            if (buffer is null || count <= 0) return;
            _response.Body.WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
        }

        public void SetHeader(string name, string value)
        {
            // Ignored for an empty name or once headers have been sent; a null value is stored as
            // an empty string.
            if (string.IsNullOrEmpty(name) || _response.HasStarted) return;
            _response.Headers[name] = value ?? "";
        }

        /// <summary>
        /// Writes a complete response in one call and does nothing at all if the response has
        /// already started. Headers with empty keys are skipped, and null values become empty
        /// strings. An empty body sends only the status and headers, without setting
        /// Content-Length.
        /// </summary>
        internal void WriteStatus(int code, string contentType, byte[] body, IDictionary<string, string>? headers = null)
        {
            if (_response.HasStarted)
                return;
            _statusCode = code;
            _response.StatusCode = code;
            if (!string.IsNullOrEmpty(contentType))
            {
                _contentType = contentType;
                _response.ContentType = contentType;
            }
            if (headers is not null)
            {
                foreach (var kv in headers)
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    _response.Headers[kv.Key] = kv.Value ?? "";
                }
            }
            var bytes = body ?? Array.Empty<byte>();
            if (bytes.Length == 0)
                return;
            // The exact length is set because the whole body is written in a single call.
            _response.ContentLength = bytes.Length;
            _response.Body.WriteAsync(bytes, 0, bytes.Length).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Restores the previous AsyncLocal value on dispose, so scopes nest: a Dispatch inside a port
    /// request returns the outer context afterwards.
    /// </summary>
    private sealed class RequestContextScope : IDisposable
    {
        private readonly HttpContext? _previous;

        public RequestContextScope(HttpContext? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            _currentHttpContext.Value = _previous;
        }
    }

    /// <summary>
    /// Plain static lists with no locking. Run reads them when it maps routes, and Dispatch reads
    /// them on every call.
    /// </summary>
    private static readonly List<GetRegistration> _getHandlers = new();
    private static readonly List<PostTextRegistration> _postTextHandlers = new();
    private static readonly List<PostTextContextRegistration> _postTextContextHandlers = new();
    private static readonly List<PostByteContextRegistration> _postByteContextHandlers = new();

    private static readonly List<ServingResource> _resources = new();

    /// <summary>
    /// Prefix-matched raw WebSocket handlers, checked in registration order by the pipeline.
    /// </summary>
    private static readonly List<SpecialTreat> _specialTreats = new();

    /// <summary>Directoryul opțional de UI aflat pe disk.</summary>
    private static string _frontendDir = "";

    /// <summary>
    /// The path is an ASP.NET route template, for example "/api/items/{id}". Its documentation
    /// comes from a matching attribute on the handler method, if there is one.
    /// </summary>
    public static void AddGetHandler(string path, Func<object> handler)
    {
        _getHandlers.Add(new GetRegistration(path, handler, DescribeHandler("GET", path, handler?.Method)));
    }

    public static void AddPostTextHandler(string path, Func<string, BCType> handler)
    {
        _postTextHandlers.Add(new PostTextRegistration(path, handler, DescribeHandler("POST", path, handler?.Method)));
    }

    public static void AddPostTextContextHandler(string path, Func<HTTPCtx, string, BCType> handler)
    {
        _postTextContextHandlers.Add(new PostTextContextRegistration(path, handler, DescribeHandler("POST", path, handler?.Method)));
    }

    public static void AddPostByteContextHandler(string path, Func<HTTPCtx, byte[], BCType> handler)
    {
        _postByteContextHandlers.Add(new PostByteContextRegistration(path, handler, DescribeHandler("POST", path, handler?.Method)));
    }

    public static void AddServingResources(string urlPrefix, string fsOrEmbeddedPrefix)
    {
        _resources.Add(new ServingResource(urlPrefix, fsOrEmbeddedPrefix));
    }

    /// <summary>
    /// For the route documentation, a prefix ending in "/" is shown with a placeholder, so
    /// "/ws/term/" is listed as "/ws/term/{id}". The pipeline itself matches only the prefix.
    /// </summary>
    public static void AddSpecialTreat(string pathPrefix, Action<string, Stream, object?> handler)
    {
        _specialTreats.Add(new SpecialTreat(
            pathPrefix,
            handler,
            DescribeHandler(
                "WS",
                pathPrefix.EndsWith("/", StringComparison.Ordinal) ? pathPrefix + "{id}" : pathPrefix,
                handler?.Method)));
    }

    /// <summary>
    /// Returns true when it has handled the request. False lets the 404 response follow.
    /// </summary>
    private static Func<HTTPCtx, bool>? _fallbackHandler;
    private static Func<HTTPCtx, RequestGuardResult>? _requestGuard;

    /// <summary>
    /// A result with Allowed false rejects the request. A StatusCode of zero or less becomes 401,
    /// and a null Message becomes "Unauthorized".
    /// </summary>
    public sealed class RequestGuardResult
    {
        public bool Allowed;
        public int StatusCode;
        public string? Message;
    }

    public static void SetFallbackHandler(Func<HTTPCtx, bool> handler)
    {
        // Only one fallback is kept, so each call replaces the previous one.
        _fallbackHandler = handler;
    }

    public static void SetRequestGuard(Func<HTTPCtx, RequestGuardResult>? guard)
    {
        _requestGuard = guard;
    }

    public static void SetFrontendDir(string dir)
    {
        _frontendDir = dir ?? "";
    }

    public static string FrontendDir => _frontendDir;

    /// <summary>
    /// Gathers documentation for every registration and mount, then removes duplicates by "METHOD
    /// path", compared case-insensitively. The first entry in list order wins: GET, the three POST
    /// kinds, WebSocket prefixes, then static mounts. For example, two POST registrations of
    /// "/api/x" appear once, described by the first. The result is sorted by path, then by method.
    /// </summary>
    public static IReadOnlyList<KebabRouteDoc> DescribeRoutes()
    {
        var routes = new List<KebabRouteDoc>();
        routes.AddRange(_getHandlers.Select(h => h.Doc));
        routes.AddRange(_postTextHandlers.Select(h => h.Doc));
        routes.AddRange(_postTextContextHandlers.Select(h => h.Doc));
        routes.AddRange(_postByteContextHandlers.Select(h => h.Doc));
        routes.AddRange(_specialTreats.Select(h => h.Doc));
        routes.AddRange(_resources.Select(r => new KebabRouteDoc
        {
            Topic = "static",
            Method = "GET",
            Path = r.UrlPrefix.TrimEnd('/') + "/{path}",
            Summary = "Static resource mount.",
            Source = r.ResourcePrefix,
            Registered = true
        }));
        return routes
            .Where(r => r is not null)
            .GroupBy(r => r.Method + " " + r.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(r => r.Path, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Method, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// AsyncLocal flows through awaits, so code called deeper in the same request sees the context
    /// set by the pipeline or by Dispatch.
    /// </summary>
    private static readonly AsyncLocal<HttpContext?> _currentHttpContext = new();

    /// <summary>
    /// The returned scope must be disposed to restore the previous context; the pipeline and
    /// Dispatch both use a using block.
    /// </summary>
    public static IDisposable BeginRequestContext(HttpContext httpCtx)
    {
        var previous = _currentHttpContext.Value;
        _currentHttpContext.Value = httpCtx;
        return new RequestContextScope(previous);
    }

    public static string CurrentBaseUrl(int fallbackPort)
    {
        var request = _currentHttpContext.Value?.Request;
        if (request is null)
            return $"http://127.0.0.1:{fallbackPort}";

        var scheme = FirstForwarded(request.Headers["X-Forwarded-Proto"].ToString());
        if (string.IsNullOrWhiteSpace(scheme))
            scheme = request.Scheme;
        if (string.IsNullOrWhiteSpace(scheme))
            scheme = "http";

        var host = FirstForwarded(request.Headers["X-Forwarded-Host"].ToString());
        if (string.IsNullOrWhiteSpace(host))
            host = request.Host.HasValue ? request.Host.Value : "";
        if (string.IsNullOrWhiteSpace(host))
            host = $"127.0.0.1:{fallbackPort}";

        return $"{scheme}://{host}".TrimEnd('/');
    }

    /// <summary>
    /// Keeps only the first entry of a comma-separated proxy list, so "https, http" gives "https".
    /// </summary>
    private static string FirstForwarded(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return value.Split(',', 2)[0].Trim();
    }

    /// <summary>
    /// Looks for a KebabSkillDocAttribute declared directly on the handler method whose method and
    /// path both match, ignoring case. Without a match, the topic is "registered", the text fields
    /// are empty and Reflected is false. Source is "DeclaringType.Method", or empty when there is
    /// no method.
    /// </summary>
    private static KebabRouteDoc DescribeHandler(string method, string path, MethodInfo? handlerMethod)
    {
        var attr = handlerMethod?
            .GetCustomAttributes(typeof(KebabSkillDocAttribute), false)
            .Cast<KebabSkillDocAttribute>()
            .FirstOrDefault(a =>
                string.Equals(a.Method, method, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase));

        var source = handlerMethod == null
            ? ""
            : handlerMethod.DeclaringType?.Name + "." + handlerMethod.Name;

        return new KebabRouteDoc
        {
            Topic = attr?.Topic ?? "registered",
            Method = (method ?? "").Trim().ToUpperInvariant(),
            Path = path ?? "",
            Summary = attr?.Summary ?? "",
            Body = attr?.Body ?? "",
            Auth = attr?.Auth ?? "",
            Notes = attr?.Notes ?? "",
            Source = source,
            Registered = true,
            Reflected = attr != null
        };
    }

    /// <summary>Răspuns JSON compact pentru handler-e raw WebSocket/HTTP.</summary>
    public static void WriteJson(HTTPResponse res, int status, object payload)
    {
        // Status and content type are stored first so that Write applies them before sending the
        // serialized bytes.
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        res.Write(bytes, 0, bytes.Length);
    }

    /// <summary>200 + JSON pentru handler-ele typed.</summary>
    public static bool WriteJsonOk(HTTPCtx ctx, object payload)
    {
        WriteJson(ctx.Response, 200, payload);
        return true;
    }

    /// <summary>
    /// Builds the result without writing it anywhere, for code paths that return a response as a
    /// value, as Dispatch does on failure.
    /// </summary>
    public static BrokerProxyResult JsonResult(int status, object payload)
    {
        return new BrokerProxyResult
        {
            StatusCode = status,
            ContentType = "application/json; charset=utf-8",
            Body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload))
        };
    }

    /// <summary>
    /// Returns an empty string when the element is not an object, the property is missing, or its
    /// value is not a JSON string, so a number property also gives "".
    /// </summary>
    public static string JsonString(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// Only a literal JSON true counts; the string "true", 1 or a missing property all give false.
    /// </summary>
    public static bool JsonBool(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// An empty or whitespace body gives a default JsonElement, whose ValueKind is Undefined.
    /// Malformed JSON makes the deserializer throw; ParseJson below falls back to "{}" instead.
    /// </summary>
    public static JsonElement ParseJsonBody(HTTPCtx ctx)
    {
        if (ctx.Request.Body is null || ctx.Request.Body.Length == 0)
            return default;
        var text = Encoding.UTF8.GetString(ctx.Request.Body);
        return string.IsNullOrWhiteSpace(text)
            ? default
            : JsonSerializer.Deserialize<JsonElement>(text);
    }

    public static string? GetNativeRouteValue(
        IReadOnlyDictionary<string, string>? routeValues,
        string key)
    {
        // A missing key, an empty value and a null dictionary all give null.
        return routeValues is not null && routeValues.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value)
            ? value
            : null;
    }

    /// <summary>
    /// Splits on '&amp;' and then on the first '=', unescaping both sides. For
    /// "a=1&amp;b&amp;a=x%20y", a ends as "x y" because later duplicates overwrite, and b is ""
    /// unless keepBareKeys is false. '+' is left as '+', since UnescapeDataString does not treat it
    /// as a space.
    /// </summary>
    public static Dictionary<string, string> ParseQuery(string raw, bool ignoreCase = false, bool keepBareKeys = true)
    {
        var query = new Dictionary<string, string>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        if (string.IsNullOrEmpty(raw)) return query;

        foreach (var part in raw.Split('&'))
        {
            if (string.IsNullOrEmpty(part)) continue;
            var kv = part.Split('=', 2);
            var key = Uri.UnescapeDataString(kv[0]);
            if (kv.Length == 2)
                query[key] = Uri.UnescapeDataString(kv[1]);
            else if (keepBareKeys)
                query[key] = "";
        }
        return query;
    }

    /// <summary>
    /// Returns false when no frontend directory is set, the path is empty, the file is missing, any
    /// I/O error occurs, or the resolved path lies outside the directory.
    /// </summary>
    public static bool TryReadFrontendDiskFile(string relativePath, out byte[]? bytes)
    {
        bytes = null;
        if (string.IsNullOrEmpty(_frontendDir) || string.IsNullOrEmpty(relativePath))
            return false;
        try
        {
            // Backslashes become slashes and leading slashes are removed, so "/js\\app.js" is read
            // as "js/app.js" relative to the root.
            var safe = relativePath.Replace('\\', '/').TrimStart('/');
            // The trailing separator stops a sibling folder with a longer name, such as "ui2" next
            // to "ui", from passing the prefix check.
            var root = Path.GetFullPath(_frontendDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, safe.Replace('/', Path.DirectorySeparatorChar)));
            // Path.GetFullPath has already resolved any "..", so "../x" that climbs above the root
            // fails this comparison.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
            if (!File.Exists(full)) return false;
            bytes = File.ReadAllBytes(full);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Pornește Kestrel/ASP.NET într-un thread dedicat (hostul răspunzător al serverului).</summary>
    public static void StartSupervised(int port)
    {
        // A foreground thread keeps the process alive while Run blocks. A fatal error is logged
        // with only its message, and then the thread ends.
        var t = new Thread(() =>
        {
            try { Run(port); }
            catch (Exception ex) { Console.Error.WriteLine("[kebab-http] fatal: " + ex.Message); }
        })
        { IsBackground = false, Name = "kebab-http" };
        t.Start();
    }

    /// <summary>URL HTTP efectiv de bind, derivat din Config.BindHost și portul dat.</summary>
    public static string BindUrl(int port)
    {
        var host = NormalizedBindHost();
        if (host == "*") host = "0.0.0.0";
        var display = host.Contains(':') && !host.StartsWith("[", StringComparison.Ordinal)
            ? "[" + host + "]"
            : host;
        return $"http://{display}:{port}/";
    }

    /// <summary>Configurează Kestrel conform Config.BindHost. Vid = 127.0.0.1.</summary>
    public static void ConfigureListen(KestrelServerOptions options, int port)
    {
        // Wildcard hosts listen on every interface, and "localhost" uses Kestrel's loopback
        // binding. Any other IP literal is bound as given. A host name that is not an IP also
        // falls back to loopback.
        var host = NormalizedBindHost();
        if (host == "*" ||
            string.Equals(host, "0.0.0.0", StringComparison.Ordinal) ||
            string.Equals(host, "::", StringComparison.Ordinal))
        {
            options.ListenAnyIP(port);
            return;
        }
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            options.ListenLocalhost(port);
            return;
        }
        if (IPAddress.TryParse(host, out var ip))
        {
            options.Listen(ip, port);
            return;
        }
        options.ListenLocalhost(port);
    }

    private static string NormalizedBindHost()
    {
        if (!string.IsNullOrWhiteSpace(Config.BindHost))
            return Config.BindHost.Trim();
        return "127.0.0.1";
    }

    private static void Run(int port)
    {
        var builder = WebApplication.CreateBuilder();

        builder.WebHost.ConfigureKestrel(options =>
        {
            ConfigureListen(options, port);
            // Kestrel rejects synchronous Read/Write on request and response streams by default.
            // Handlers here, and the raw streams handed to WebSocket handlers, may use them.
            options.AllowSynchronousIO = true;
        });

        builder.Services.Configure<KestrelServerOptions>(options =>
        {
            options.AllowSynchronousIO = true;
        });

        // Gzip is also allowed over HTTPS and uses the fastest level, trading size for speed.
        builder.Services.AddResponseCompression(options =>
        {
            options.EnableForHttps = true;
            options.Providers.Add<GzipCompressionProvider>();
        });
        builder.Services.Configure<GzipCompressionProviderOptions>(options =>
        {
            options.Level = CompressionLevel.Fastest;
        });

        var app = builder.Build();
        // Compression comes first so it wraps every later writer. WebSockets is enabled before the
        // prefix branch that takes upgrade requests.
        app.UseResponseCompression();
        app.UseWebSockets();
        // Opens the request-context scope around the rest of the pipeline, so CurrentBaseUrl works
        // inside every handler.
        app.Use(async (httpCtx, next) =>
        {
            using var requestContext = BeginRequestContext(httpCtx);
            await next();
        });
        app.Use(async (httpCtx, next) =>
        {
            // Requests that the audit does not select skip the timer entirely.
            if (!OperationAudit.ShouldRecord(httpCtx.Request.Method, httpCtx.Request.Path.Value ?? "")) {
                await next();
                return;
            }
            var timer = Stopwatch.StartNew();
            Exception? failure = null;
            // The exception is noted and rethrown unchanged. The finally block records the elapsed
            // time either way, and audit failures are swallowed so they never replace the
            // request's own outcome.
            try {
                await next();
            } catch (Exception ex) {
                failure = ex;
                throw;
            } finally {
                timer.Stop();
                try {
                    OperationAudit.RecordHttp(httpCtx, timer.ElapsedMilliseconds, failure);
                } catch {
                }
            }
        });
        // Runs before the WebSocket prefixes, static mounts and routes, so a rejection covers all
        // of them. The body is a JSON object with one "error" field.
        app.Use(async (httpCtx, next) =>
        {
            if (_requestGuard != null)
            {
                var result = _requestGuard(new HTTPCtx(httpCtx));
                if (result != null && !result.Allowed)
                {
                    httpCtx.Response.StatusCode = result.StatusCode > 0 ? result.StatusCode : 401;
                    httpCtx.Response.ContentType = "application/json; charset=utf-8";
                    var payload = JsonSerializer.Serialize(new { error = result.Message ?? "Unauthorized" });
                    var bytes = Encoding.UTF8.GetBytes(payload);
                    await httpCtx.Response.Body.WriteAsync(bytes, 0, bytes.Length);
                    return;
                }
            }
            await next();
        });
        app.Use(async (httpCtx, next) =>
        {
            var path = httpCtx.Request.Path.Value ?? "/";
            // The first registered prefix wins, compared without case, so "/ws/" also catches
            // "/WS/abc". A match ends the pipeline here, and later routes never run.
            var treat = _specialTreats.FirstOrDefault(s => path.StartsWith(s.PathPrefix, StringComparison.OrdinalIgnoreCase));
            if (treat is not null)
            {
                await HandleSpecialTreatAsync(httpCtx, treat.Handler);
                return;
            }
            await next();
        });

        // Each mount is an app.Map branch added ahead of routing, so its prefix takes requests
        // before any mapped route.
        foreach (var r in _resources)
            ConfigureResourceServing(app, r.UrlPrefix, r.ResourcePrefix);

        foreach (var registration in _getHandlers)
        {
            app.MapGet(registration.Path, httpCtx =>
            {
                // The handler is called again on every request, and its return value decides the
                // response type.
                return RenderGetResult(httpCtx, registration.Handler).ExecuteAsync(httpCtx);
            });
        }

        foreach (var registration in _postTextHandlers)
        {
            app.MapPost(registration.Path, async httpCtx =>
            {
                // StreamReader decodes as UTF-8 unless the body starts with a byte-order mark.
                using var reader = new StreamReader(httpCtx.Request.Body);
                var body = await reader.ReadToEndAsync();
                WriteBCResult(httpCtx, registration.Handler(body));
            });
        }

        foreach (var registration in _postTextContextHandlers)
        {
            app.MapPost(registration.Path, async httpCtx =>
            {
                using var reader = new StreamReader(httpCtx.Request.Body);
                var body = await reader.ReadToEndAsync();
                WriteBCResult(httpCtx, registration.Handler(new HTTPCtx(httpCtx), body));
            });
        }

        foreach (var registration in _postByteContextHandlers)
        {
            app.MapPost(registration.Path, async httpCtx =>
            {
                using var ms = new MemoryStream();
                await httpCtx.Request.Body.CopyToAsync(ms);
                WriteBCResult(httpCtx, registration.Handler(new HTTPCtx(httpCtx), ms.ToArray()));
            });
        }

        // Catch-all for anything no route or mount took. A handled request whose response has not
        // started is completed empty, with its current status, 200 by default. Otherwise a plain
        // 404 is written unless something was already sent.
        app.MapFallback("{**path}", async httpCtx =>
        {
            if (_fallbackHandler != null)
            {
                var handled = _fallbackHandler(new HTTPCtx(httpCtx));
                if (handled)
                {
                    if (!httpCtx.Response.HasStarted)
                        await httpCtx.Response.CompleteAsync();
                    return;
                }
            }

            if (!httpCtx.Response.HasStarted)
            {
                httpCtx.Response.StatusCode = 404;
                httpCtx.Response.ContentType = "text/plain";
                await httpCtx.Response.WriteAsync("Not found!");
            }
        });

        Console.WriteLine($"[kebab-http] Kestrel listening on http://0.0.0.0:{port}/");
        // Blocks this thread until the host shuts down.
        app.Run();
    }

    /// <summary>
    /// A minimal service provider, built on first use and shared by later Dispatch calls, so that
    /// IResult execution can resolve logging and options.
    /// </summary>
    private static IServiceProvider? _dispatchServices;

    /// <summary>
    /// Runs one request in process through the same handlers as the port: the GET and POST
    /// registrations, then the fallback, else 404. The guard, WebSocket prefixes and static mounts
    /// are left out, so the caller checks the token itself (the ASP.NET host's gateway does).
    /// Mutating /api/* requests are audited as on the port. The query comes without '?'.
    /// </summary>
    public static BrokerProxyResult Dispatch(string method, string path, string? query, byte[]? body = null, string? contentType = null)
    {
        var httpCtx = new DefaultHttpContext
        {
            RequestServices = _dispatchServices ??= new ServiceCollection().AddLogging().AddOptions().BuildServiceProvider()
        };
        // Upper-casing lets DispatchAsync compare exactly, so "post" is routed as "POST".
        httpCtx.Request.Method = string.IsNullOrEmpty(method) ? "GET" : method.ToUpperInvariant();
        httpCtx.Request.Path = string.IsNullOrEmpty(path) ? "/" : path;
        // A query given with or without '?' ends up the same, since "a=1" and "?a=1" both become
        // "?a=1".
        if (!string.IsNullOrEmpty(query)) httpCtx.Request.QueryString = new QueryString("?" + query.TrimStart('?'));
        httpCtx.Request.Body = new MemoryStream(body ?? Array.Empty<byte>());
        httpCtx.Request.ContentLength = body?.Length ?? 0;
        if (!string.IsNullOrEmpty(contentType)) httpCtx.Request.ContentType = contentType;
        // The response is captured in memory and returned as the result body.
        var output = new MemoryStream();
        httpCtx.Response.Body = output;

        using (BeginRequestContext(httpCtx))
        {
            var timer = Stopwatch.StartNew();
            Exception? failure = null;
            // A thrown exception sets status 500 for the audit record and then returns a JSON
            // error with the message and path. The audit still runs, and its own failure is
            // ignored.
            try { DispatchAsync(httpCtx).GetAwaiter().GetResult(); }
            catch (Exception ex) { failure = ex; httpCtx.Response.StatusCode = 500; }
            finally
            {
                try { OperationAudit.RecordHttp(httpCtx, timer.ElapsedMilliseconds, failure); } catch { }
            }
            if (failure != null)
                return JsonResult(500, new { ok = false, error = failure.Message, route = path });
        }

        // Copied into a case-insensitive map so that callers can look up headers without knowing
        // their case.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in httpCtx.Response.Headers) headers[h.Key] = h.Value.ToString();
        return new BrokerProxyResult
        {
            StatusCode = httpCtx.Response.StatusCode,
            ContentType = httpCtx.Response.ContentType,
            ContentDisposition = httpCtx.Response.Headers.ContentDisposition.ToString(),
            Headers = headers,
            Body = output.ToArray()
        };
    }

    /// <summary>
    /// The first matching registration wins. GET checks only the GET list, and POST checks the
    /// text, text-with-context and byte lists in that order. Any other method goes straight to the
    /// fallback and then to a 404. Unlike the port path, a handled fallback is not completed
    /// explicitly here.
    /// </summary>
    private static async Task DispatchAsync(HttpContext httpCtx)
    {
        var method = httpCtx.Request.Method;
        var path = httpCtx.Request.Path;
        if (method == "GET")
        {
            foreach (var registration in _getHandlers)
                if (MatchRoute(registration.Path, path, httpCtx))
                {
                    await RenderGetResult(httpCtx, registration.Handler).ExecuteAsync(httpCtx);
                    return;
                }
        }
        if (method == "POST")
        {
            foreach (var registration in _postTextHandlers)
                if (MatchRoute(registration.Path, path, httpCtx))
                {
                    WriteBCResult(httpCtx, registration.Handler(new HTTPCtx(httpCtx).Request.BodyText()));
                    return;
                }
            foreach (var registration in _postTextContextHandlers)
                if (MatchRoute(registration.Path, path, httpCtx))
                {
                    var ctx = new HTTPCtx(httpCtx);
                    WriteBCResult(httpCtx, registration.Handler(ctx, ctx.Request.BodyText()));
                    return;
                }
            foreach (var registration in _postByteContextHandlers)
                if (MatchRoute(registration.Path, path, httpCtx))
                {
                    var ctx = new HTTPCtx(httpCtx);
                    WriteBCResult(httpCtx, registration.Handler(ctx, ctx.Request.Body));
                    return;
                }
        }
        if (_fallbackHandler != null && _fallbackHandler(new HTTPCtx(httpCtx)))
            return;
        httpCtx.Response.StatusCode = 404;
        httpCtx.Response.ContentType = "text/plain";
        await httpCtx.Response.WriteAsync("Not found!");
    }

    /// <summary>Matches a registration's route template (as MapGet/MapPost take it) and sets the route values.</summary>
    private static bool MatchRoute(string template, PathString path, HttpContext httpCtx)
    {
        // Route values are assigned to the request only on a match, so a failed candidate leaves
        // them untouched.
        var values = new RouteValueDictionary();
        var matcher = new Microsoft.AspNetCore.Routing.Template.TemplateMatcher(
            Microsoft.AspNetCore.Routing.Template.TemplateParser.Parse(template.TrimStart('/')), new RouteValueDictionary());
        if (!matcher.TryMatch(path, values)) return false;
        httpCtx.Request.RouteValues = values;
        return true;
    }

    private sealed record GetRegistration(string Path, Func<object> Handler, KebabRouteDoc Doc);
    private sealed record PostTextRegistration(string Path, Func<string, BCType> Handler, KebabRouteDoc Doc);
    private sealed record PostTextContextRegistration(string Path, Func<HTTPCtx, string, BCType> Handler, KebabRouteDoc Doc);
    private sealed record PostByteContextRegistration(string Path, Func<HTTPCtx, byte[], BCType> Handler, KebabRouteDoc Doc);
    private sealed record ServingResource(string UrlPrefix, string ResourcePrefix);
    private sealed record SpecialTreat(string PathPrefix, Action<string, Stream, object?> Handler, KebabRouteDoc Doc);

    /// <summary>
    /// A handler exception becomes 500 JSON with ok false and the message. Null becomes 404, and a
    /// string becomes UTF-8 text. A BCType uses its bytes and content type, but its statusCode
    /// field plays no part here. Raw bytes are sent as octet-stream, and any other object is
    /// serialized as JSON.
    /// </summary>
    private static IResult RenderGetResult(HttpContext httpCtx, Func<object> handler)
    {
        object? payload;
        try
        {
            payload = handler();
        }
        catch (Exception ex)
        {
            return TypedResults.Json(new { ok = false, message = ex.Message }, statusCode: 500);
        }

        return payload switch
        {
            null => TypedResults.NotFound(),
            BCType bc => TypedResults.Bytes(bc.bytes ?? Array.Empty<byte>(), bc.contentType ?? "application/octet-stream"),
            byte[] bytes => TypedResults.Bytes(bytes, "application/octet-stream"),
            string text => TypedResults.Text(text, "text/plain; charset=utf-8"),
            _ => TypedResults.Json(payload)
        };
    }

    private static void WriteBCResult(HttpContext httpCtx, BCType? result)
    {
        // A null result means 204 with no body.
        if (result is null)
        {
            httpCtx.Response.StatusCode = 204;
            return;
        }

        // A status of zero or less becomes 200, and a missing content type becomes octet-stream.
        // Content-Length is set to the body's size, and the write blocks on the async call.
        httpCtx.Response.StatusCode = result.statusCode > 0 ? result.statusCode : 200;
        httpCtx.Response.ContentType = result.contentType ?? "application/octet-stream";
        var bytes = result.bytes ?? Array.Empty<byte>();
        httpCtx.Response.ContentLength = bytes.Length;
        httpCtx.Response.Body.WriteAsync(bytes, 0, bytes.Length).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Result of POST handlers, and optionally of GET handlers; statusCode starts at 200.
    /// </summary>
    public sealed class BCType
    {
        public string? contentType;
        public byte[]? bytes;
        public int statusCode = 200;
    }

    /// <summary>
    /// Performs the upgrade handshake by hand rather than through ASP.NET's WebSocket accept. The
    /// handler gets the raw upgraded stream, plus the request rebuilt as text and a null state
    /// argument. Requests that cannot be upgraded, or that lack Sec-WebSocket-Key, get 400.
    /// </summary>
    private static async Task HandleSpecialTreatAsync(HttpContext httpCtx, Action<string, Stream, object?> handler)
    {
        var upgradeFeature = httpCtx.Features.Get<IHttpUpgradeFeature>();
        if (upgradeFeature is null || !upgradeFeature.IsUpgradableRequest)
        {
            httpCtx.Response.StatusCode = 400;
            httpCtx.Response.ContentType = "text/plain";
            await httpCtx.Response.WriteAsync("Not a WebSocket upgrade request");
            return;
        }

        var key = httpCtx.Request.Headers["Sec-WebSocket-Key"].ToString();
        if (string.IsNullOrWhiteSpace(key))
        {
            httpCtx.Response.StatusCode = 400;
            httpCtx.Response.ContentType = "text/plain";
            await httpCtx.Response.WriteAsync("Sec-WebSocket-Key missing");
            return;
        }

        // The trimmed client key plus the protocol's fixed suffix is hashed with SHA-1, and the
        // Base64 of the hash becomes Sec-WebSocket-Accept.
        var acceptHash = SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"));

        // These must be set before UpgradeAsync, which sends the 101 response with them.
        httpCtx.Response.StatusCode = 101;
        httpCtx.Response.Headers["Upgrade"] = "websocket";
        httpCtx.Response.Headers["Connection"] = "Upgrade";
        httpCtx.Response.Headers["Sec-WebSocket-Accept"] = Convert.ToBase64String(acceptHash);

        // Captured before upgrading so that the handler receives the request line and headers as
        // text.
        var requestText = ReconstructRequestText(httpCtx.Request);

        Stream stream;
        try
        {
            stream = await upgradeFeature.UpgradeAsync();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[kebab-http] websocket upgrade failed: " + ex.Message);
            return;
        }

        try
        {
            // The handler runs on a dedicated long-running thread, so its blocking reads do not
            // hold a thread-pool worker. The stream is disposed once it returns or throws.
            await Task.Factory.StartNew(
                () => handler(requestText, stream, null),
                CancellationToken.None,
                TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[kebab-http] websocket handler failed: " + ex.Message);
        }
        finally
        {
            try { stream.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Rebuilds the request head in HTTP/1.1 form, for example "GET /ws/x?y=1 HTTP/1.1", then one
    /// line per header with multiple values joined by commas, and finally a blank line.
    /// </summary>
    private static string ReconstructRequestText(HttpRequest request)
    {
        var sb = new StringBuilder();
        sb.Append(request.Method).Append(' ').Append(request.Path.Value ?? "/");
        if (request.QueryString.HasValue)
            sb.Append(request.QueryString.Value);
        sb.Append(" HTTP/1.1\r\n");

        foreach (var h in request.Headers)
        {
            sb.Append(h.Key).Append(": ").Append(h.Value.ToString()).Append("\r\n");
        }
        sb.Append("\r\n");
        return sb.ToString();
    }

    private static void ConfigureResourceServing(
        WebApplication app,
        string urlPrefix,
        string fsOrEmbeddedPrefix)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Example: "ui/assets/" becomes "ui.assets", so "js/app.js" is looked up as
        // "Kebab.DalnoLor.ui.assets.js.app.js.gz", then without ".gz", then under the second root.
        var normalizedEmbedded = fsOrEmbeddedPrefix
            .Replace('/', '.')
            .Replace('\\', '.')
            .TrimEnd('.');
        var embeddedPrefixes = new[]
        {
            $"Kebab.DalnoLor.{normalizedEmbedded}.",
            $"dalnolor.{normalizedEmbedded}."
        };

        // Inside the branch the mount prefix is stripped, so Request.Path holds only the
        // remainder, for example "/js/app.js".
        app.Map(urlPrefix.TrimEnd('/'), branch =>
        {
            branch.Run(async httpCtx =>
            {
                var sub = (httpCtx.Request.Path.Value ?? "/").TrimStart('/');
                // A request for the mount itself, such as "/ui" or "/ui/", has no file name and
                // gets 404.
                if (string.IsNullOrEmpty(sub))
                {
                    httpCtx.Response.StatusCode = 404;
                    return;
                }

                // A file in the frontend directory takes precedence over embedded copies and is
                // always sent uncompressed.
                if (TryReadFrontendDiskFile(fsOrEmbeddedPrefix.TrimEnd('/') + "/" + sub, out var diskBytes) && diskBytes != null)
                {
                    if (PrepareStaticAssetResponse(httpCtx, diskBytes))
                        return;
                    httpCtx.Response.StatusCode = 200;
                    httpCtx.Response.ContentType = GuessContentType(sub);
                    await httpCtx.Response.Body.WriteAsync(diskBytes, 0, diskBytes.Length);
                    return;
                }

                var baseName = sub.Replace('/', '.');
                Stream? stream = null;
                var gzipped = false;
                // For each root, the ".gz" resource is tried before the plain one, and the first
                // root that has either wins.
                foreach (var embeddedPrefix in embeddedPrefixes)
                {
                    stream = assembly.GetManifestResourceStream(embeddedPrefix + baseName + ".gz");
                    if (stream != null)
                    {
                        gzipped = true;
                        break;
                    }
                    stream = assembly.GetManifestResourceStream(embeddedPrefix + baseName);
                    if (stream != null)
                    {
                        break;
                    }
                }

                if (stream == null)
                {
                    httpCtx.Response.StatusCode = 404;
                    return;
                }

                byte[] bytes;
                using (stream)
                using (var buffer = new MemoryStream())
                {
                    await stream.CopyToAsync(buffer);
                    bytes = buffer.ToArray();
                }
                // A case-insensitive substring check on Accept-Encoding decides whether stored
                // gzip bytes can be sent as they are.
                var acceptsGzip = (httpCtx.Request.Headers["Accept-Encoding"].ToString() ?? "").Contains("gzip", StringComparison.OrdinalIgnoreCase);
                if (gzipped && !acceptsGzip)
                {
                    // Clients without gzip support get the decompressed bytes and no
                    // Content-Encoding header.
                    bytes = Gunzip(bytes);
                    gzipped = false;
                }
                // The ETag is computed over the bytes actually sent, so the gzip and plain forms
                // of one asset get different tags.
                if (PrepareStaticAssetResponse(httpCtx, bytes))
                    return;
                httpCtx.Response.StatusCode = 200;
                httpCtx.Response.ContentType = GuessContentType(sub);
                if (gzipped) httpCtx.Response.Headers["Content-Encoding"] = "gzip";
                await httpCtx.Response.Body.WriteAsync(bytes, 0, bytes.Length);
            });
        });
    }

    private static byte[] Gunzip(byte[] packed)
    {
        using var input = new MemoryStream(packed);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// The assembly's informational version, or "0.0.0" if it has none, compared against the "v"
    /// query parameter.
    /// </summary>
    private static readonly string StaticAssetVersion =
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?? "0.0.0";

    /// <summary>
    /// Always sets the caching headers, then returns true with status 304 when If-None-Match lists
    /// this exact ETag, so the caller sends no body. The weak ETag uses the first 16 hex digits of
    /// the body's SHA-256. A "v" equal to StaticAssetVersion gets a max-age of 31536000 seconds
    /// (365 × 86400, one year) marked immutable. Any other value gets 300 seconds with
    /// revalidation.
    /// </summary>
    private static bool PrepareStaticAssetResponse(HttpContext httpCtx, byte[] bytes)
    {
        var digest = Convert.ToHexString(SHA256.HashData(bytes ?? Array.Empty<byte>())).ToLowerInvariant();
        var etag = "W/\"asset-" + digest[..16] + "\"";
        var requestVersion = httpCtx.Request.Query["v"].ToString();
        var versioned = string.Equals(requestVersion, StaticAssetVersion, StringComparison.Ordinal);

        httpCtx.Response.Headers["ETag"] = etag;
        httpCtx.Response.Headers["Cache-Control"] = versioned
            ? "public, max-age=31536000, immutable"
            : "public, max-age=300, must-revalidate";
        httpCtx.Response.Headers["Vary"] = "Accept-Encoding";
        httpCtx.Response.Headers["X-Kebab-Asset-Cache"] = versioned
            ? "versioned-immutable"
            : "short-unversioned";

        if (!httpCtx.Request.Headers.TryGetValue("If-None-Match", out var ifNoneMatch))
            return false;

        // Each comma-separated candidate is trimmed and compared exactly, so a "*" wildcard does
        // not match.
        var candidates = ifNoneMatch.ToString().Split(',');
        if (!candidates.Any(candidate => string.Equals(candidate.Trim(), etag, StringComparison.Ordinal)))
            return false;

        httpCtx.Response.StatusCode = 304;
        return true;
    }

    internal static string GuessContentType(string path)
    {
        // The extension is compared in lower case, so "app.JS" is sent as JavaScript; unknown
        // extensions get octet-stream.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".js" => "application/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".html" => "text/html; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".ico" => "image/x-icon",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".ttf" => "font/ttf",
            ".map" => "application/json; charset=utf-8",
            _ => "application/octet-stream"
        };
    }

    public static void Json(HTTPResponse response, int code, object payload)
    {
        // Goes through WriteStatus, so nothing is written once the response has started, unlike
        // WriteJson, which uses Write.
        response.WriteStatus(code, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(payload));
    }

    public static void Text(HTTPResponse response, int code, string text)
    {
        // Null text gives an empty body, so only the status and content type are sent.
        response.WriteStatus(code, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text ?? ""));
    }

    public static void Bytes(HTTPResponse response, int code, string contentType, byte[] body,
        IDictionary<string, string>? headers = null)
    {
        response.WriteStatus(code, contentType, body ?? Array.Empty<byte>(), headers);
    }

    public static string QueryGet(HTTPCtx ctx, string key)
    {
        // Reads ASP.NET's parsed query. A repeated key gives its values joined by commas, and a
        // missing key or context gives an empty string.
        if (ctx?.Underlying is null || string.IsNullOrEmpty(key))
            return "";
        return ctx.Underlying.Request.Query.TryGetValue(key, out var val)
            ? (val.ToString() ?? "")
            : "";
    }

    public static JsonElement ParseJson(HTTPCtx ctx)
    {
        // An empty body or malformed JSON both give an empty object, so this never throws on bad
        // JSON, unlike ParseJsonBody.
        var body = ctx?.Request?.BodyText() ?? "";
        if (string.IsNullOrWhiteSpace(body))
            body = "{}";
        try
        {
            return JsonSerializer.Deserialize<JsonElement>(body);
        }
        catch
        {
            return JsonSerializer.Deserialize<JsonElement>("{}");
        }
    }
}

/// <summary>The older name of KebabHttp's JSON and query helpers, still used by plugin cockpits.</summary>
public static class HTTPServer
{
    public static void WriteJson(KebabHttp.HTTPResponse res, int status, object payload) => KebabHttp.WriteJson(res, status, payload);

    /// <summary>
    /// Uses the default settings: keys are case-sensitive, and bare keys are kept with empty
    /// values.
    /// </summary>
    public static Dictionary<string, string> ParseQuery(string raw) => KebabHttp.ParseQuery(raw);

    /// <summary>Without urlDecode, keys and values are kept as they arrive.</summary>
    public static Dictionary<string, string> ParseQuery(string raw, bool urlDecode)
    {
        // The raw path splits on '&' and the first '=' without unescaping, so "%20" stays as
        // written. Empty segments are dropped, a null input gives an empty map, and a later
        // duplicate key overwrites an earlier one.
        if (urlDecode) return KebabHttp.ParseQuery(raw);
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in (raw ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            query[kv[0]] = kv.Length == 2 ? kv[1] : "";
        }
        return query;
    }
}
