/*
 * Keeps an in-process registry of cockpit kinds that plugins contribute and of the live instances
 * created from them, and serves both over HTTP routes and a WebSocket frame stream. Register fills
 * the kind table. A POST to the core route picks a kind, gives the new instance its own directory
 * under the root set by Init, and issues a random 15-minute token tied to that plugin and
 * instance. IsScopedTokenAllowed admits that token only on paths under the instance's plugin, core
 * and stream prefixes. The kind and instance tables share one lock, while tokens sit in a
 * concurrent dictionary outside it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Primitives;
using Kebab.DalnoLor.Plugins;
using Kebab.Shared.Streaming;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor
{
    internal static class PluginCockpitCore
    {
        /// <summary>
        /// A null dataDir becomes the empty string, so instance folders then resolve relative to
        /// the process's current directory; CreateDirectory does nothing when the folder already
        /// exists.
        /// </summary>
        public static void Init(string dataDir)
        {
            _dataDir = dataDir ?? "";
            Directory.CreateDirectory(Path.Combine(_dataDir, "plugin-cockpits"));
        }

        public static void Register(string pluginId, KebabPluginDescriptor descriptor, IKebabCockpitContribution contribution)
        {
            // Bad input is dropped silently with no error, so a caller cannot tell a rejected
            // registration from an accepted one.
            if (string.IsNullOrWhiteSpace(pluginId) || contribution == null || string.IsNullOrWhiteSpace(contribution.Kind)) return;
            var key = KindKey(pluginId, contribution.Kind);
            lock (Sync)
            {
                // The first registration for a pluginId:kind pair wins, compared
                // case-insensitively; a later one with the same key is ignored rather than
                // replacing the contribution.
                if (Kinds.ContainsKey(key)) return;
                Kinds[key] = new KindRegistration
                {
                    PluginId = pluginId,
                    PluginName = descriptor?.Name ?? pluginId,
                    Kind = contribution.Kind,
                    DisplayName = string.IsNullOrWhiteSpace(contribution.DisplayName) ? contribution.Kind : contribution.DisplayName,
                    Description = contribution.Description ?? "",
                    Contribution = contribution
                };
            }
        }

        /// <summary>
        /// Expired tokens are purged on every call, and the expiry check is repeated for a token
        /// that lapses between the purge and the lookup. For plugin "p" and instance "pc-1", the
        /// token admits "/api/core/plugin-cockpits/pc-1/snapshot" and
        /// "/ws/cockpit-stream/plugin/pc-1", matched case-insensitively.
        /// </summary>
        public static bool IsScopedTokenAllowed(string path, string token)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(token)) return false;
            CleanupTokens();
            if (!ScopedTokens.TryGetValue(token, out var scoped)) return false;
            if (scoped.ExpiresUtc <= DateTime.UtcNow) return false;
            var pluginPrefix = "/api/plugins/" + scoped.PluginId + "/cockpits/" + scoped.InstanceId;
            var corePrefix = "/api/core/plugin-cockpits/" + scoped.InstanceId;
            var wsPrefix = "/ws/cockpit-stream/plugin/" + scoped.InstanceId;
            return path.StartsWith(pluginPrefix, StringComparison.OrdinalIgnoreCase)
                   || path.StartsWith(corePrefix, StringComparison.OrdinalIgnoreCase)
                   || path.StartsWith(wsPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false only when the path is outside the core prefix; every other outcome, 404s
        /// included, writes a response and returns true so the caller stops routing. Method names
        /// are compared case-sensitively.
        /// </summary>
        public static bool TryHandle(HTTPCtx ctx)
        {
            var path = ctx.Request.LocalPath ?? "";
            if (!path.StartsWith("/api/core/plugin-cockpits", StringComparison.OrdinalIgnoreCase)) return false;
            var method = ctx.Request.Method ?? "GET";
            // For "/api/core/plugin-cockpits/pc-1/input", rest becomes "pc-1/input", which is
            // split below into the instance id and the action.
            var rest = path.Substring("/api/core/plugin-cockpits".Length).TrimStart('/');
            if (rest == "" && method == "GET")
            {
                HTTPServer.WriteJson(ctx.Response, 200, new { ok = true, kinds = ListKinds(), instances = ListInstances() });
                return true;
            }
            if (rest == "" && method == "POST")
            {
                var body = ParseJson(ctx);
                var pluginId = ReadString(body, "pluginId");
                var kind = ReadString(body, "kind");
                var name = ReadString(body, "name");
                var res = CreateInstance(pluginId, kind, name, ReadStringDictionary(body, "parameters"));
                HTTPServer.WriteJson(ctx.Response, res.Ok ? 200 : 400, res.Body);
                return true;
            }
            var parts = rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Reached when rest is empty but the method is neither GET nor POST, or when rest
            // holds only slashes.
            if (parts.Length == 0)
            {
                HTTPServer.WriteJson(ctx.Response, 404, new { ok = false, error = "plugin cockpit route not found" });
                return true;
            }
            var instanceId = parts[0];
            var action = parts.Length > 1 ? parts[1] : "";
            InstanceRegistration instance;
            // Only the lookup is locked; the registration is then used outside the lock.
            lock (Sync) Instances.TryGetValue(instanceId, out instance);
            if (instance == null)
            {
                HTTPServer.WriteJson(ctx.Response, 404, new { ok = false, error = "plugin cockpit instance not found", instanceId });
                return true;
            }
            if (action == "" && method == "GET")
            {
                HTTPServer.WriteJson(ctx.Response, 200, new { ok = true, instance = PublicInstance(instance, true) });
                return true;
            }
            if (action == "" && method == "DELETE")
            {
                DeleteInstance(instanceId);
                HTTPServer.WriteJson(ctx.Response, 200, new { ok = true, deleted = instanceId });
                return true;
            }
            if (action == "input" && method == "POST")
            {
                var input = ParseInput(ctx);
                // Blocks the request thread until the plugin's async input handler completes; a
                // non-empty Error turns the reply into 400 with ok false.
                var res = instance.Instance.HandleInputAsync(input, CancellationToken.None).GetAwaiter().GetResult();
                HTTPServer.WriteJson(ctx.Response, string.IsNullOrEmpty(res.Error) ? 200 : 400, new { ok = string.IsNullOrEmpty(res.Error), cursor = res.Cursor, applied = res.Applied, clientOpId = res.ClientOpId, error = res.Error });
                return true;
            }
            if (action == "snapshot" && (method == "GET" || method == "POST"))
            {
                WriteSnapshot(ctx, instance);
                return true;
            }
            HTTPServer.WriteJson(ctx.Response, 404, new { ok = false, error = "plugin cockpit route not found", instanceId, action });
            return true;
        }

        /// <summary>
        /// requestText is the raw handshake text. For "/ws/cockpit-stream/plugin/pc-1/?fps=5", the
        /// query is cut and slashes trimmed, giving instance id "pc-1".
        /// </summary>
        public static void HandlePluginWebSocket(string requestText, Stream stream, object _socket)
        {
            var path = ReadRequestPath(requestText);
            var instanceId = path.StartsWith("/ws/cockpit-stream/plugin/", StringComparison.OrdinalIgnoreCase)
                ? path.Substring("/ws/cockpit-stream/plugin/".Length).Split(new[] { '?' }, 2)[0].Trim('/')
                : "";
            InstanceRegistration instance = null;
            if (!string.IsNullOrEmpty(instanceId)) lock (Sync) Instances.TryGetValue(instanceId, out instance);
            // An unknown or empty id gets a JSON error frame with code 404 and a close; send
            // failures are ignored because the client may already be gone.
            if (instance == null)
            {
                try
                {
                    CockpitStreamWebSocket.SendJson(stream, new { t = "error", code = 404, message = "plugin cockpit not found" });
                    CockpitStreamWebSocket.SendClose(stream);
                }
                catch { }
                return;
            }
            // Query defaults are fps 15, quality 80 and codec png; the frame metadata below
            // reports the request's clamped fps and quality, not the raw query values.
            var q = HTTPServer.ParseQuery(CockpitRequestParsing.ReadRequestQuery(requestText));
            var req = new FrameRequest
            {
                Fps = ReadInt(q, "fps", 15),
                Quality = ReadInt(q, "quality", 80),
                PreferredCodec = ReadStr(q, "codec", "png"),
                MaxWidth = ReadOptionalInt(q, "maxWidth"),
                MaxHeight = ReadOptionalInt(q, "maxHeight")
            };
            var streamId = "plugin-" + instanceId;
            try
            {
                var producer = instance.Instance.CreateFrameProducer(new CockpitFrameOptions { InstanceId = instanceId });
                // The hello message goes out before any frame so the client learns the stream id
                // and that binary frames use the KBS1 encoding.
                CockpitStreamWebSocket.SendJson(stream, new { t = "hello", streamId, source = "plugin-cockpit", encoding = "KBS1", cockpitId = instanceId, kind = instance.Kind });
                using (var cts = new CancellationTokenSource())
                {
                    var enumerator = producer.ReadFramesAsync(req, cts.Token).GetAsyncEnumerator(cts.Token);
                    try
                    {
                        // Each frame is awaited synchronously on this thread, so the loop runs
                        // until the producer's sequence ends or throws.
                        while (enumerator.MoveNextAsync().AsTask().GetAwaiter().GetResult())
                        {
                            var raw = enumerator.Current;
                            var frame = ToStreamFrame(streamId, raw, req.ClampedFps, req.ClampedQuality, producer.GetMetrics());
                            CockpitStreamWebSocket.SendBinary(stream, CockpitStreamWire.BuildFrame(frame));
                        }
                    }
                    finally
                    {
                        // Disposal errors are swallowed so the outer handlers can still report and
                        // close.
                        try { enumerator.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from CreateFrameProducer before hello, is reported as
                // a JSON error frame carrying the exception message.
                try { CockpitStreamWebSocket.SendJson(stream, new { t = "error", streamId, message = ex.Message }); } catch { }
            }
            finally
            {
                // Runs on every path, so the client always gets a close attempt once an instance
                // was found.
                try { CockpitStreamWebSocket.SendClose(stream); } catch { }
            }
        }

        /// <summary>
        /// Matches the exact pluginId:kind key first. Otherwise it takes whichever registration
        /// with that kind name, from any plugin, the dictionary enumerates first, so a blank
        /// pluginId still works when the kind is known.
        /// </summary>
        private static (bool Ok, object Body) CreateInstance(string pluginId, string kind, string name, Dictionary<string, string> parameters)
        {
            KindRegistration selected = null;
            lock (Sync)
            {
                if (!string.IsNullOrWhiteSpace(pluginId) && !string.IsNullOrWhiteSpace(kind) && Kinds.TryGetValue(KindKey(pluginId, kind), out var exact))
                    selected = exact;
                if (selected == null && !string.IsNullOrWhiteSpace(kind))
                    selected = Kinds.Values.FirstOrDefault(k => string.Equals(k.Kind, kind, StringComparison.OrdinalIgnoreCase));
            }
            if (selected == null)
                return (false, new { ok = false, error = "plugin cockpit kind not found", pluginId, kind });
            var instanceId = "pc-" + Ids.NewShort();
            // The directory is created before the plugin builds its instance; if the contribution
            // throws, the exception leaves this method and the directory stays.
            var dataDir = Path.Combine(_dataDir, "plugin-cockpits", instanceId);
            Directory.CreateDirectory(dataDir);
            var options = new CockpitCreateOptions
            {
                PluginId = selected.PluginId,
                InstanceId = instanceId,
                Kind = selected.Kind,
                Name = string.IsNullOrWhiteSpace(name) ? selected.DisplayName : name,
                DataDirectory = dataDir,
                Parameters = parameters ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            };
            var instance = selected.Contribution.CreateInstance(options);
            var token = IssueScopedToken(selected.PluginId, instanceId);
            var item = new InstanceRegistration
            {
                InstanceId = instanceId,
                PluginId = selected.PluginId,
                Kind = selected.Kind,
                Name = options.Name,
                CreatedUtc = DateTime.UtcNow,
                ScopedToken = token,
                Instance = instance
            };
            // The instance becomes visible to routes and the stream only after the contribution
            // returns and a token exists.
            lock (Sync) Instances[instanceId] = item;
            return (true, new { ok = true, instance = PublicInstance(item, true) });
        }

        private static string IssueScopedToken(string pluginId, string instanceId)
        {
            // 24 random bytes give a 48-character lowercase hex token.
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            // Each call adds a new entry; earlier tokens for the same instance stay valid until
            // their own expiry.
            ScopedTokens[token] = new ScopedToken
            {
                Token = token,
                PluginId = pluginId,
                InstanceId = instanceId,
                ExpiresUtc = DateTime.UtcNow.AddMinutes(15)
            };
            return token;
        }

        private static void CleanupTokens()
        {
            var now = DateTime.UtcNow;
            // ToArray takes a snapshot so entries can be removed while iterating the concurrent
            // dictionary.
            foreach (var pair in ScopedTokens.ToArray())
                if (pair.Value.ExpiresUtc <= now) ScopedTokens.TryRemove(pair.Key, out _);
        }

        private static void DeleteInstance(string id)
        {
            InstanceRegistration removed = null;
            lock (Sync)
            {
                // The entry is removed under the lock but disposed outside it, so a slow or
                // blocking dispose does not hold up other callers of Sync.
                if (Instances.TryGetValue(id, out removed)) Instances.Remove(id);
            }
            if (removed != null)
            {
                // Dispose failures are swallowed; the DELETE route still reports success.
                try { removed.Instance.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
            }
        }

        private static object[] ListKinds()
        {
            // The id field is the same pluginId:kind string used as the key in Kinds.
            lock (Sync) return Kinds.Values.Select(k => new { id = KindKey(k.PluginId, k.Kind), pluginId = k.PluginId, pluginName = k.PluginName, kind = k.Kind, displayName = k.DisplayName, description = k.Description }).ToArray();
        }

        private static object[] ListInstances()
        {
            // Listing passes includeToken false, so no tokens are issued and the returned URLs
            // carry no token query.
            lock (Sync) return Instances.Values.Select(i => PublicInstance(i, false)).ToArray();
        }

        private static object PublicInstance(InstanceRegistration i, bool includeToken)
        {
            // With includeToken set, a token that has expired or been purged is replaced on the
            // registration itself, so GET on an instance hands out a fresh token when the old one
            // lapsed. For example, a token at minute 16 is gone from ScopedTokens, so a new one is
            // issued.
            if (includeToken && (!ScopedTokens.TryGetValue(i.ScopedToken, out var st) || st.ExpiresUtc <= DateTime.UtcNow))
                i.ScopedToken = IssueScopedToken(i.PluginId, i.InstanceId);
            var t = includeToken ? i.ScopedToken : "";
            return new
            {
                instanceId = i.InstanceId,
                pluginId = i.PluginId,
                kind = i.Kind,
                name = i.Name,
                createdUtc = i.CreatedUtc.ToString("O"),
                viewUrl = "/api/plugins/" + i.PluginId + "/cockpits/" + i.InstanceId + "/view" + (string.IsNullOrEmpty(t) ? "" : "?token=" + Uri.EscapeDataString(t)),
                wsUrl = "/ws/cockpit-stream/plugin/" + i.InstanceId + (string.IsNullOrEmpty(t) ? "" : "?token=" + Uri.EscapeDataString(t)),
                snapshotUrl = "/api/core/plugin-cockpits/" + i.InstanceId + "/snapshot" + (string.IsNullOrEmpty(t) ? "" : "?token=" + Uri.EscapeDataString(t)),
                scopedToken = includeToken ? t : null,
                ttlSeconds = includeToken ? 900 : 0
            };
        }

        private static void WriteSnapshot(HTTPCtx ctx, InstanceRegistration instance)
        {
            try
            {
                var q = HTTPServer.ParseQuery(ctx.Request.Query ?? "");
                // Snapshots use fps 1 and read the query keys "format", "width" and "height",
                // unlike the stream's "codec", "maxWidth" and "maxHeight".
                var req = new FrameRequest { Fps = 1, Quality = ReadInt(q, "quality", 80), PreferredCodec = ReadStr(q, "format", "png"), MaxWidth = ReadOptionalInt(q, "width"), MaxHeight = ReadOptionalInt(q, "height") };
                // A new producer is created for each snapshot request and used for one capture.
                var producer = instance.Instance.CreateFrameProducer(new CockpitFrameOptions { InstanceId = instance.InstanceId });
                var frame = producer.CaptureOnceAsync(req, CancellationToken.None).GetAwaiter().GetResult();
                var body = frame.Payload.ToArray();
                var mime = MimeForCodec(frame.Codec);
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = mime;
                ctx.Response.Headers["X-Kebab-Frame-Codec"] = new StringValues(frame.Codec ?? "");
                ctx.Response.Headers["X-Kebab-Frame-Seq"] = new StringValues(frame.Seq.ToString());
                ctx.Response.Write(body);
            }
            catch (Exception ex)
            {
                // Any failure in building the producer or capturing becomes a 500 JSON reply
                // carrying the exception message.
                HTTPServer.WriteJson(ctx.Response, 500, new { ok = false, error = "snapshot failed", message = ex.Message });
            }
        }

        private static CockpitInputMessage ParseInput(HTTPCtx ctx)
        {
            var json = ParseJson(ctx);
            return new CockpitInputMessage
            {
                Type = ReadString(json, "type"),
                ClientOpId = ReadString(json, "clientOpId"),
                SenderName = ReadString(json, "senderName"),
                Payload = json.TryGetProperty("payload", out var payload) ? payload : JsonSerializer.Deserialize<JsonElement>("{}")
            };
        }

        private static JsonElement ParseJson(HTTPCtx ctx)
        {
            try
            {
                // A null, empty, whitespace-only or invalid UTF-8 JSON body all yield an empty
                // object, so the readers below see no properties instead of an exception.
                var text = ctx.Request.Body == null || ctx.Request.Body.Length == 0 ? "{}" : Encoding.UTF8.GetString(ctx.Request.Body);
                return JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            }
            catch { return JsonSerializer.Deserialize<JsonElement>("{}"); }
        }

        private static string ReadString(JsonElement body, string name)
        {
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty(name, out var v)) return "";
            // Only JSON strings are read; { "kind": 5 } gives "" just as a missing property does.
            return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        }

        private static Dictionary<string, string> ReadStringDictionary(JsonElement body, string name)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Object) return result;
            // Non-string values keep their JSON text, so { "w": 10, "on": true } gives "10" and
            // "true". Keys are case-insensitive, so a later key differing only in case overwrites
            // an earlier one.
            foreach (var p in v.EnumerateObject()) result[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
            return result;
        }

        /// <summary>
        /// For plugin "p1" and kind "map", the key is "p1:map"; the dictionaries compare it
        /// case-insensitively.
        /// </summary>
        private static string KindKey(string pluginId, string kind) => pluginId + ":" + kind;
        private static CockpitStreamFrame ToStreamFrame(string streamId, RawFrame raw, int fps, int quality, FrameSourceMetrics metrics)
        {
            var captured = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A CapturedAt that parses as a date supplies the capture time; otherwise the frame is
            // stamped with the time it is encoded here.
            if (DateTimeOffset.TryParse(raw.CapturedAt, out var parsed)) captured = parsed.ToUnixTimeMilliseconds();
            return new CockpitStreamFrame(new CockpitStreamFrameMetadata
            {
                StreamId = streamId,
                Source = "plugin-cockpit",
                TargetId = raw.TargetId ?? "",
                Codec = raw.Codec ?? "png",
                MimeType = MimeForCodec(raw.Codec),
                Width = raw.Width,
                Height = raw.Height,
                Sequence = raw.Seq,
                CapturedAtUnixMs = captured,
                EncodedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                DroppedFrames = metrics?.DroppedFrames ?? 0,
                Quality = quality,
                FpsTarget = fps,
                Note = "plugin cockpit frame"
            }, raw.Payload.ToArray());
        }
        private static string MimeForCodec(string codec)
        {
            // Matching ignores case, so "JPG" gives image/jpeg; an unknown or null codec gives
            // application/octet-stream.
            switch ((codec ?? "").ToLowerInvariant())
            {
                case "png": return "image/png";
                case "jpg":
                case "jpeg": return "image/jpeg";
                case "svg":
                case "svg-diagnostic": return "image/svg+xml; charset=utf-8";
                case "bmp": return "image/bmp";
                case "avif": return "image/avif";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// These wrappers pin the extra arguments CockpitRequestParsing takes, so the snapshot and
        /// WebSocket paths parse queries the same way.
        /// </summary>
        private static int ReadInt(Dictionary<string, string> q, string key, int fallback) => CockpitRequestParsing.ReadInt(q, key, fallback);
        private static int? ReadOptionalInt(Dictionary<string, string> q, string key) => CockpitRequestParsing.ReadOptionalInt(q, key, false);
        private static string ReadStr(Dictionary<string, string> q, string key, string fallback) => CockpitRequestParsing.ReadStr(q, key, fallback, true);
        private static string ReadRequestPath(string requestText) => CockpitRequestParsing.ReadRequestPath(requestText, true, "/");

        /// <summary>
        /// One entry per pluginId:kind key, holding the contribution that builds instances for that
        /// kind.
        /// </summary>
        private sealed class KindRegistration
        {
            public string PluginId;
            public string PluginName;
            public string Kind;
            public string DisplayName;
            public string Description;
            public IKebabCockpitContribution Contribution;
        }
        private sealed class InstanceRegistration
        {
            public string InstanceId;
            public string PluginId;
            public string Kind;
            public string Name;
            public DateTime CreatedUtc;
            /// <summary>
            /// Holds the most recently issued token; PublicInstance replaces it once it expires.
            /// </summary>
            public string ScopedToken;
            public IKebabCockpitInstance Instance;
        }
        /// <summary>
        /// Stored under its own value in ScopedTokens; access checks compare ExpiresUtc against the
        /// current UTC time.
        /// </summary>
        private sealed class ScopedToken
        {
            public string Token;
            public string PluginId;
            public string InstanceId;
            public DateTime ExpiresUtc;
        }

        /// <summary>
        /// Guards Kinds and Instances; ScopedTokens is a concurrent dictionary and is used without
        /// this lock.
        /// </summary>
        private static readonly object Sync = new();
        private static readonly Dictionary<string, KindRegistration> Kinds = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, InstanceRegistration> Instances = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, ScopedToken> ScopedTokens = new(StringComparer.Ordinal);
        /// <summary>
        /// Stays empty until Init runs, so instance directories would then be created relative to
        /// the current directory.
        /// </summary>
        private static string _dataDir = "";
    }
}
