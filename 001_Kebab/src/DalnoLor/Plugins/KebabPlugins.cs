/*
 * Defines the contract between the host and an external plugin, and the data types that cross it.
 * A plugin exposes a descriptor and is given a context in Initialize. Through that context it maps
 * HTTP routes and registers cockpit contributions. Each contribution creates instances that supply
 * a frame producer and accept input messages. A route handler either receives a buffered
 * KebabPluginRequest and returns a KebabPluginResponse, or receives a raw context and writes its
 * response itself. Request and response fields start with non-null defaults.
 */
using static Kebab.DalnoLor.KebabHttp;
using System.Buffers;
using System.Security.Cryptography.X509Certificates;
using Kebab.Shared.AgentComposer;
using Kebab.Shared.Cockpits;
using Kebab.Shared.Cockpits.Browser;
using Kebab.Shared.Cockpits.Desktop;

using Kebab.Shared.AgentTui;
using Kebab.Shared.Clipboard;
using Kebab.Shared.Ipc;
using Microsoft.Net.Http.Headers;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Kebab.DalnoLor.Plugins
{
    /// <summary>
    /// The host reads Descriptor to identify the plugin and calls Initialize with a context scoped
    /// to that plugin.
    /// </summary>
    public interface IKebabPlugin
    {
        KebabPluginDescriptor Descriptor { get; }

        void Initialize(IKebabPluginContext context);
    }

    /// <summary>
    /// Per-plugin view of the host: its id, its directories and log file, plus the registries for
    /// routes and cockpits.
    /// </summary>
    public interface IKebabPluginContext
    {
        string PluginId { get; }
        string PluginDirectory { get; }
        string DataDirectory { get; }
        string LogFile { get; }
        IKebabPluginRouter Routes { get; }
        IKebabCockpitRegistry Cockpits { get; }
        void Log(string message);
    }

    /// <summary>
    /// Map handlers return a response object, MapRaw handlers write through
    /// IKebabRawHttpContext.WriteAsync, and MapNative takes a path prefix rather than a relative
    /// path, with a callback on the host's HTTPCtx that returns a bool.
    /// </summary>
    public interface IKebabPluginRouter
    {
        void Map(string method, string relativePath, KebabPluginRouteHandler handler);
        void MapRaw(string method, string relativePath, KebabPluginRawRouteHandler handler);
        void MapNative(string method, string pathPrefix, Func<KebabHttp.HTTPCtx, bool> handler);
    }

    public delegate Task<KebabPluginResponse> KebabPluginRouteHandler(KebabPluginRequest request, CancellationToken ct);
    public delegate Task KebabPluginRawRouteHandler(IKebabRawHttpContext context, CancellationToken ct);

    /// <summary>
    /// The body is already read into a byte array, and the handler responds by passing a
    /// KebabPluginResponse to WriteAsync.
    /// </summary>
    public interface IKebabRawHttpContext
    {
        string Method { get; }
        string Path { get; }
        string ContentType { get; }
        byte[] Body { get; }
        IReadOnlyDictionary<string, string> Query { get; }
        IReadOnlyDictionary<string, string> Headers { get; }
        string SenderName { get; }
        string AuthenticatedUserId { get; }
        Task WriteAsync(KebabPluginResponse response, CancellationToken ct);
    }

    public interface IKebabCockpitRegistry
    {
        void Register(IKebabCockpitContribution contribution);
    }

    /// <summary>
    /// Kind names the cockpit type; CreateInstance builds one instance from the options the host
    /// supplies.
    /// </summary>
    public interface IKebabCockpitContribution
    {
        string Kind { get; }
        string DisplayName { get; }
        string Description { get; }
        IKebabCockpitInstance CreateInstance(CockpitCreateOptions options);
    }

    /// <summary>
    /// An instance is async-disposable, creates a frame producer for the given options and turns
    /// input messages into a CockpitInputResult.
    /// </summary>
    public interface IKebabCockpitInstance : IAsyncDisposable
    {
        string InstanceId { get; }
        string Kind { get; }
        Kebab.Shared.Streaming.IRawFrameProducer CreateFrameProducer(CockpitFrameOptions options);
        Task<CockpitInputResult> HandleInputAsync(CockpitInputMessage message, CancellationToken ct);
    }

    public static class KebabPlugins
    {
        /// <summary>
        /// Default for KebabPluginDescriptor.ApiVersion.
        /// </summary>
        public const int CurrentApiVersion = 1;
    }

    /// <summary>What an external plugin says about itself; the host fills a blank Id, Name and Ui.</summary>
    public sealed class KebabPluginDescriptor
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public List<string> Aliases { get; set; } = new();
        public bool Hidden { get; set; }
        public KebabPluginIconDescriptor? Icon { get; set; }
        public KebabPluginUiDescriptor? Ui { get; set; }
        /// <summary>
        /// A descriptor that never sets ApiVersion reports CurrentApiVersion, which is 1.
        /// </summary>
        public int ApiVersion { get; set; } = KebabPlugins.CurrentApiVersion;
        public string MinimumKebabVersion { get; set; } = "";
    }

    public sealed class KebabPluginUiDescriptor
    {
        public string Entry { get; set; } = "";
        public string TabTitle { get; set; } = "";
        public string Summary { get; set; } = "";
    }

    public sealed class KebabPluginIconDescriptor
    {
        public string Symbol { get; set; } = "";
        public string Asset { get; set; } = "";
        public string Label { get; set; } = "";
    }

    /// <summary>Handed to a cockpit contribution when an instance of its kind is created.</summary>
    public sealed class CockpitCreateOptions
    {
        public string PluginId { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Name { get; set; } = "";
        public string DataDirectory { get; set; } = "";
        /// <summary>
        /// Case-insensitive keys: "Mode" and "mode" are the same entry, and a later assignment
        /// overwrites an earlier one.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class KebabPluginRequest
    {
        public string PluginId { get; set; } = "";
        public string Method { get; set; } = "GET";
        public string Path { get; set; } = "";
        public string ContentType { get; set; } = "";
        public byte[] Body { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Query and header lookups ignore case, as with Parameters.
        /// </summary>
        public Dictionary<string, string> Query { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string SenderName { get; set; } = "";
        public string AuthenticatedUserId { get; set; } = "";
        public string SourceIp { get; set; } = "";

        /// <summary>
        /// A null or empty body yields "" without calling the UTF-8 decoder.
        /// </summary>
        public string BodyText => Body != null && Body.Length > 0 ? Encoding.UTF8.GetString(Body) : "";
        /// <summary>
        /// Parsed again on each access. A blank body and a body that fails to parse both produce an
        /// empty object, so the two cases cannot be told apart. Valid JSON that is not an object
        /// passes through unchanged: a body of "5" gives a Number element, so ValueKind is not
        /// always Object.
        /// </summary>
        public JsonElement JsonBody
        {
            get
            {
                try { return JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(BodyText) ? "{}" : BodyText); }
                catch { return JsonSerializer.Deserialize<JsonElement>("{}"); }
            }
        }
    }

    public sealed class KebabPluginResponse
    {
        /// <summary>
        /// A new response defaults to 200 with a JSON content type and an empty body.
        /// </summary>
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; } = "application/json; charset=utf-8";
        public byte[] Body { get; set; } = Array.Empty<byte>();
        public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serializes with default System.Text.Json options straight to UTF-8 bytes.
        /// </summary>
        public static KebabPluginResponse Json(object value, int statusCode = 200)
            => new()
            {
                StatusCode = statusCode,
                ContentType = "application/json; charset=utf-8",
                Body = JsonSerializer.SerializeToUtf8Bytes(value)
            };

        /// <summary>
        /// Null text becomes an empty body rather than throwing.
        /// </summary>
        public static KebabPluginResponse Text(string text, string contentType = "text/plain; charset=utf-8", int statusCode = 200)
            => new() { StatusCode = statusCode, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text ?? "") };

        public static KebabPluginResponse Html(string html, int statusCode = 200)
            => Text(html, "text/html; charset=utf-8", statusCode);

        /// <summary>
        /// A null content type falls back to application/octet-stream, and null bytes to an empty
        /// array.
        /// </summary>
        public static KebabPluginResponse Bytes(byte[] bytes, string contentType, int statusCode = 200)
            => new() { StatusCode = statusCode, ContentType = contentType ?? "application/octet-stream", Body = bytes ?? Array.Empty<byte>() };
    }

    public sealed class CockpitFrameOptions
    {
        public string InstanceId { get; set; } = "";
        public string CameraChannel { get; set; } = "default";
        /// <summary>
        /// Default size is 1280x720 on the "default" camera channel.
        /// </summary>
        public int Width { get; set; } = 1280;
        public int Height { get; set; } = 720;
    }

    public sealed class CockpitInputMessage
    {
        public string Type { get; set; } = "";
        public string ClientOpId { get; set; } = "";
        public JsonElement Payload { get; set; }
        public string SenderName { get; set; } = "";
    }

    public sealed class CockpitInputResult
    {
        /// <summary>
        /// Applied defaults to true, so a failure result must set it to false explicitly, not just
        /// fill Error.
        /// </summary>
        public bool Applied { get; set; } = true;
        public long Cursor { get; set; }
        public string ClientOpId { get; set; } = "";
        public string Error { get; set; } = "";
    }
}
