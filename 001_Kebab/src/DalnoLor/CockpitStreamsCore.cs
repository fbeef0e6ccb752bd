/*
 * Serves the cockpit stream HTTP routes and WebSocket handlers. TryHandle sends each
 * "/api/core/streams" request to the capability summary, the diagnostic snapshot or clip, or the
 * remote-session create and lookup handlers, and returns false for requests it does not answer.
 * Remote sessions live only in the shared static dictionary, keyed by a short id, and expire
 * twenty minutes after creation. Diagnostic WebSocket streams run a producer task and a
 * client-reader task around a send loop that is gated by flow-control permits. Remote sessions
 * open a ClientWebSocket to the stored base URL, with the token in a header, and then either relay
 * every message to the browser or collect a set number of parsed frames.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Kebab.Shared.Json;
using Kebab.Shared.Streaming;

namespace Kebab.DalnoLor
{
    internal static class CockpitStreamsCore
    {
        /// <summary>
        /// Shared by all requests and threads, so handlers add, read and remove entries without
        /// locks. Only CleanupExpired removes entries, so an expired session can stay here for a
        /// while; the expiry checks in TryHandle and HandleRemoteSessionWebSocket treat such an
        /// entry as absent.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RemoteStreamSession> RemoteSessions = new ConcurrentDictionary<string, RemoteStreamSession>();

        /// <summary>
        /// Server-side state of one remote session. RemoteToken is never written back to clients,
        /// because ToPublicSession exposes only whether a token is set. The defaults match those
        /// that CreateRemoteSession falls back to.
        /// </summary>
        private sealed class RemoteStreamSession
        {
            public string Id { get; set; } = "";
            public string BaseUrl { get; set; } = "";
            public string RemoteToken { get; set; } = "";
            public string Source { get; set; } = "desktop";
            public string Codec { get; set; } = "avif";
            public int Quality { get; set; } = 80;
            public int Fps { get; set; } = 15;
            public int Width { get; set; }
            public int Height { get; set; }
            public DateTime CreatedUtc { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }

        /// <summary>
        /// Returns true once the response is written, including a 404 for an unknown or expired
        /// session id. Returns false when the path is outside the prefix or no route matches, such
        /// as a POST to the summary route, so the caller can try other handlers. Path checks ignore
        /// case, but method checks are exact, so a lowercase "get" matches nothing.
        /// </summary>
        public static bool TryHandle(KebabHttp.HTTPCtx ctx)
        {
            var path = ctx.Request.LocalPath ?? "";
            if (!path.StartsWith("/api/core/streams", StringComparison.OrdinalIgnoreCase)) return false;
            var method = ctx.Request.Method ?? "GET";
            if (string.Equals(path, "/api/core/streams", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                // Expired sessions are purged before counting, so "sessions" reports only live
                // entries.
                CleanupExpired();
                WriteJson(ctx.Response, 200, new
                {
                    ok = true,
                    protocol = "KBS1",
                    websocket = new { diagnostic = "/ws/cockpit-stream/diagnostic", remote = "/ws/cockpit-stream/remote/{sessionId}" },
                    sessions = RemoteSessions.Count,
                    sources = new[] { "desktop", "browser", "diagnostic" },
                    codecs = new[] { "avif", "jpeg", "bmp", "svg-diagnostic" },
                    defaults = new { fps = 15, quality = 80 }
                });
                return true;
            }
            if (string.Equals(path, "/api/core/streams/diagnostic/snapshot", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                WriteDiagnosticSnapshot(ctx);
                return true;
            }
            if (string.Equals(path, "/api/core/streams/diagnostic/clip", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                WriteDiagnosticClip(ctx);
                return true;
            }
            if (string.Equals(path, "/api/core/streams/remote-sessions", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                CreateRemoteSession(ctx);
                return true;
            }
            if (path.StartsWith("/api/core/streams/remote-sessions/", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                // For example, "/api/core/streams/remote-sessions/abc123/clip" splits into
                // ["abc123","clip"]. A bare ".../abc123", or any unknown action, returns the
                // session metadata.
                var parts = path.Substring("/api/core/streams/remote-sessions/".Length).Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                var id = parts.Length > 0 ? parts[0] : "";
                var action = parts.Length > 1 ? parts[1] : "";
                RemoteStreamSession session;
                // The expiry is checked here too, because the dictionary can still hold expired
                // entries.
                if (RemoteSessions.TryGetValue(id, out session) && session.ExpiresUtc > DateTime.UtcNow)
                {
                    if (string.Equals(action, "snapshot", StringComparison.OrdinalIgnoreCase)) WriteRemoteSnapshot(ctx, session);
                    else if (string.Equals(action, "clip", StringComparison.OrdinalIgnoreCase)) WriteRemoteClip(ctx, session);
                    else WriteJson(ctx.Response, 200, new { ok = true, session = ToPublicSession(session) });
                }
                else WriteJson(ctx.Response, 404, new { ok = false, error = "stream session not found" });
                return true;
            }
            return false;
        }

        /// <summary>
        /// The query string of the raw upgrade request sets fps, quality, size and codec, and the
        /// socket argument is not used. The call blocks the calling thread until the diagnostic
        /// stream ends.
        /// </summary>
        public static void HandleDiagnosticWebSocket(string requestText, Stream stream, object _socket)
        {
            var query = CockpitRequestParsing.ParseQuery(CockpitRequestParsing.ReadRequestQuery(requestText));
            var options = OptionsFromQuery(query, "diagnostic");
            var streamId = "diag-" + Ids.NewShort();
            RunDiagnosticStream(stream, streamId, options);
        }

        public static void HandleRemoteSessionWebSocket(string requestText, Stream stream, object _socket)
        {
            var path = CockpitRequestParsing.ReadRequestPath(requestText);
            // For example, "/ws/cockpit-stream/remote/abc123?token=T" yields raw "abc123?token=T",
            // and the split at the first '?' leaves "abc123". A path without this prefix yields an
            // empty id and gets the not-found reply.
            var raw = path.StartsWith("/ws/cockpit-stream/remote/", StringComparison.OrdinalIgnoreCase) ? path.Substring("/ws/cockpit-stream/remote/".Length) : "";
            var id = raw.Split('?', 2)[0].Trim('/');
            RemoteStreamSession session;
            if (string.IsNullOrEmpty(id) || !RemoteSessions.TryGetValue(id, out session) || session.ExpiresUtc <= DateTime.UtcNow)
            {
                // Send failures are swallowed here, because the client may already be gone.
                try { CockpitStreamWebSocket.SendJson(stream, new { type = "error", code = 404, message = "stream session not found" }); CockpitStreamWebSocket.SendClose(stream); } catch { }
                return;
            }
            try
            {
                // Blocks this handler thread on the async proxy for the whole life of the remote
                // connection.
                ProxyRemoteStream(session, stream).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // The failure is reported as a JSON text frame. The close frame is still sent by
                // the finally block.
                try { CockpitStreamWebSocket.SendJson(stream, new { type = "error", sessionId = session.Id, message = ex.Message }); } catch { }
            }
            finally
            {
                CockpitStreamWebSocket.SendClose(stream);
            }
        }

        /// <summary>
        /// Builds a fixed markdown description of the routes and the KBS1 envelope from literals
        /// only, with no shared state.
        /// </summary>
        public static string SkillsMarkdown()
        {
            return "# dalnolor Cockpit Streams\n\n" +
                "Low-latency cockpit streams use a WebSocket binary frame envelope named `KBS1`. Each binary message is: 4-byte magic `KBS1`, 4-byte little-endian JSON metadata length, UTF-8 JSON metadata, then encoded image payload.\n\n" +
                "## Human routes\n" +
                "- `GET  /api/core/streams` — capability summary.\n" +
                "- `GET  /api/core/streams/diagnostic/snapshot` — one `KBS1` diagnostic frame for AI capture smoke tests.\n" +
                "- `GET  /api/core/streams/diagnostic/clip?frames=30&fps=15` — short diagnostic frame clip as JSON carrying KBS1 frame metadata + base64 payloads.\n" +
                "- `POST /api/core/streams/remote-sessions` — `{baseUrl, remoteToken, source?, codec?, quality?, fps?, width?, height?}` creates an in-memory redacted remote session.\n" +
                "- `GET  /api/core/streams/remote-sessions/{id}` — redacted session metadata.\n" +
                "\n" +
                "- `GET  /api/core/streams/remote-sessions/{id}/snapshot` — AI snapshot from the same remote stream path.\n" +
                "- `GET  /api/core/streams/remote-sessions/{id}/clip?frames=30&fps=15` — AI short clip from the same remote stream path.\n" +
                "\n## WebSocket routes\n" +
                "- `/ws/cockpit-stream/diagnostic?token=TOKEN&fps=15&quality=80` — local diagnostic stream.\n" +
                "- `/ws/cockpit-stream/remote/{sessionId}?token=TOKEN` — same-origin proxy to a remote Kebab stream using the remote token server-side.\n" +
                "\n## Source contract\n" +
                "Frame metadata includes `source`, `codec`, `mimeType`, `width`, `height`, `sequence`, `capturedAtUnixMs`, `encodedAtUnixMs`, `captureMs`, `encodeMs`, `payloadBytes`, `droppedFrames`, `quality`, and `fpsTarget`. Sources should prefer latest-frame/drop-stale semantics over queueing old frames.\n";
        }

        private static void WriteDiagnosticSnapshot(KebabHttp.HTTPCtx ctx)
        {
            // Builds a single frame with sequence 0 and a random 8-hex stream id, then wraps it in
            // the KBS1 envelope as a raw binary body.
            var options = OptionsFromQuery(CockpitRequestParsing.ParseQuery(ctx.Request.Query ?? ""), "diagnostic");
            var frame = DiagnosticSvgFrameSource.Create("diag-capture-" + Guid.NewGuid().ToString("N").Substring(0, 8), 0, options);
            WriteBytes(ctx.Response, 200, "application/vnd.kebab.cockpit-stream", CockpitStreamWire.BuildFrame(frame));
        }

        private static void WriteDiagnosticClip(KebabHttp.HTTPCtx ctx)
        {
            var query = CockpitRequestParsing.ParseQuery(ctx.Request.Query ?? "");
            var options = OptionsFromQuery(query, "diagnostic");
            // Missing frames gives 30, 1000 becomes 300 and 0 becomes 1. All frames are built
            // synchronously inside the request, and the loop does not sleep between them.
            var count = Math.Clamp(ReadInt(query, "frames", 30), 1, 300);
            var streamId = "diag-clip-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var frames = new List<CockpitStreamFrame>();
            for (var i = 0; i < count; i++) frames.Add(DiagnosticSvgFrameSource.Create(streamId, i, options));
            WriteJson(ctx.Response, 200, BuildClipResponse("diagnostic", frames));
        }

        private static void WriteRemoteSnapshot(KebabHttp.HTTPCtx ctx, RemoteStreamSession session)
        {
            try
            {
                // Each request opens a fresh remote WebSocket and asks for one frame. The result
                // is null when the remote closes before any binary frame parses.
                var frame = CaptureRemoteFramesAsync(session, 1).GetAwaiter().GetResult().FirstOrDefault();
                if (frame == null)
                {
                    WriteJson(ctx.Response, 502, new { ok = false, error = "remote stream returned no frame" });
                    return;
                }
                WriteBytes(ctx.Response, 200, "application/vnd.kebab.cockpit-stream", CockpitStreamWire.BuildFrame(frame));
            }
            catch (Exception ex)
            {
                // Connect errors, remote error messages and parse failures all surface as a 502
                // that carries the exception text.
                WriteJson(ctx.Response, 502, new { ok = false, error = "remote stream snapshot failed: " + ex.Message });
            }
        }

        private static void WriteRemoteClip(KebabHttp.HTTPCtx ctx, RemoteStreamSession session)
        {
            try
            {
                var query = CockpitRequestParsing.ParseQuery(ctx.Request.Query ?? "");
                var count = Math.Clamp(ReadInt(query, "frames", 30), 1, 300);
                // Can return fewer than count frames if the remote closes early. The response then
                // reports the actual count.
                var frames = CaptureRemoteFramesAsync(session, count).GetAwaiter().GetResult();
                WriteJson(ctx.Response, 200, BuildClipResponse("remote-" + session.Source, frames));
            }
            catch (Exception ex)
            {
                WriteJson(ctx.Response, 502, new { ok = false, error = "remote stream clip failed: " + ex.Message });
            }
        }

        private static object BuildClipResponse(string source, IReadOnlyList<CockpitStreamFrame> frames)
        {
            // The average uses integer division: three payloads of 1000, 1000 and 1001 bytes give
            // 3001 / 3 = 1000. A null or empty list gives 0 rather than dividing by zero.
            var bytes = frames == null || frames.Count == 0 ? 0 : frames.Sum(f => f.Payload.Length);
            return new
            {
                ok = true,
                protocol = "KBS1",
                source,
                frames = frames != null ? frames.Count : 0,
                avgPayloadBytes = frames == null || frames.Count == 0 ? 0 : bytes / frames.Count,
                items = (frames ?? Array.Empty<CockpitStreamFrame>()).Select(f => new { metadata = f.Metadata, payloadBase64 = Convert.ToBase64String(f.Payload) }).ToArray()
            };
        }

        private static void CreateRemoteSession(KebabHttp.HTTPCtx ctx)
        {
            try
            {
                // A missing or empty body is parsed as "{}", so every field falls back to its
                // default and validation then reports the missing baseUrl. Malformed JSON throws
                // and ends in the 500 catch.
                var body = ctx.Request.Body == null || ctx.Request.Body.Length == 0 ? "{}" : Encoding.UTF8.GetString(ctx.Request.Body);
                var root = JsonSerializer.Deserialize<JsonElement>(body);
                var baseUrl = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "baseUrl"), "").Trim();
                var token = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "remoteToken"), "").Trim();
                // "token" is accepted as an alternate key only when "remoteToken" is absent or
                // blank after trimming.
                if (string.IsNullOrEmpty(token)) token = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "token"), "").Trim();
                var source = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "source"), "desktop").Trim().ToLowerInvariant();
                var codec = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "codec"), "avif").Trim().ToLowerInvariant();
                var quality = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(root, "quality"), 80);
                var fps = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(root, "fps"), 15);
                var width = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(root, "width"), 0);
                var height = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(root, "height"), 0);
                if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                {
                    WriteJson(ctx.Response, 400, new { ok = false, error = "baseUrl must be an absolute http/https URL" });
                    return;
                }
                if (string.IsNullOrEmpty(token))
                {
                    WriteJson(ctx.Response, 400, new { ok = false, error = "remoteToken required" });
                    return;
                }
                // An unknown source or codec is replaced by the default instead of being rejected.
                if (source != "desktop" && source != "browser" && source != "diagnostic") source = "desktop";
                if (codec != "avif" && codec != "jpeg" && codec != "bmp" && codec != "svg-diagnostic") codec = "avif";
                // Runs cleanup on each creation, so expired sessions do not pile up between
                // summary requests.
                CleanupExpired();
                var id = Ids.NewShort();
                var session = new RemoteStreamSession
                {
                    Id = id,
                    BaseUrl = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/'),
                    RemoteToken = token,
                    Source = source,
                    Codec = codec,
                    Quality = Math.Clamp(quality, 1, 100),
                    Fps = Math.Clamp(fps, 1, 60),
                    Width = Math.Clamp(width, 0, 8192),
                    Height = Math.Clamp(height, 0, 8192),
                    CreatedUtc = DateTime.UtcNow,
                    ExpiresUtc = DateTime.UtcNow.AddMinutes(20)
                };
                // The indexer would overwrite an existing entry that had the same id.
                RemoteSessions[id] = session;
                WriteJson(ctx.Response, 200, new
                {
                    ok = true,
                    session = ToPublicSession(session),
                    websocket = "/ws/cockpit-stream/remote/" + id
                });
            }
            catch (Exception ex)
            {
                WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message });
            }
        }

        /// <summary>
        /// The only outward view of a session, with the token reduced to hasToken. The "O" format
        /// gives round-trip ISO 8601 timestamps.
        /// </summary>
        private static object ToPublicSession(RemoteStreamSession s)
        {
            return new
            {
                id = s.Id,
                baseUrl = s.BaseUrl,
                hasToken = !string.IsNullOrEmpty(s.RemoteToken),
                source = s.Source,
                codec = s.Codec,
                quality = s.Quality,
                fps = s.Fps,
                width = s.Width,
                height = s.Height,
                createdUtc = s.CreatedUtc.ToString("O"),
                expiresUtc = s.ExpiresUtc.ToString("O")
            };
        }

        private static void RunDiagnosticStream(Stream stream, string streamId, CockpitStreamOptions options)
        {
            var metrics = new CockpitStreamMetrics(streamId);
            // The hello text frame goes out before any binary frame, so the client learns the
            // stream parameters first.
            CockpitStreamWebSocket.SendJson(stream, new { type = "hello", streamId, source = options.Source, protocol = "KBS1", codec = options.Codec, fpsTarget = options.ClampedFps, quality = options.ClampedQuality });
            RunLatestFramePipeline(stream, metrics, (slot, token) => ProduceDiagnosticFrames(slot, metrics, streamId, options, token));
        }

        /// <summary>
        /// The producer task fills the slot, the reader task applies client flow-control messages,
        /// and the calling thread sends. The loop ends when cts is cancelled, for example after the
        /// reader stops, or when the producer has finished and no frame is pending.
        /// </summary>
        private static void RunLatestFramePipeline(Stream stream, CockpitStreamMetrics metrics, Action<LatestFrameSlot, CancellationToken> produce)
        {
            using var cts = new CancellationTokenSource();
            var slot = new LatestFrameSlot();
            var flow = new CockpitStreamFlowControl();
            var producer = Task.Run(() => produce(slot, cts.Token), cts.Token);
            var reader = Task.Run(() => ReadFlowControlMessages(stream, flow, cts), cts.Token);
            long sentCount = 0;
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    if (!slot.HasFrame)
                    {
                        if (producer.IsCompleted) break;
                        Thread.Sleep(1);
                        continue;
                    }
                    // A permit is consumed before the take. If the frame is gone by then, the
                    // permit is handed back so it is not lost.
                    if (!flow.TryConsumeSendPermit())
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    if (!slot.TryTake(out var frame))
                    {
                        flow.ReturnSendPermit();
                        continue;
                    }
                    CockpitStreamWebSocket.SendBinary(stream, CockpitStreamWire.BuildFrame(frame));
                    sentCount++;
                    // After every 30th frame sent (frames 30, 60, 90 and so on), a metrics JSON
                    // text message is slipped into the stream.
                    if (sentCount % 30 == 0) CockpitStreamWebSocket.SendJson(stream, metrics.Snapshot());
                }
                // Wait rethrows the producer's exception, wrapped in an AggregateException, so a
                // faulted producer reaches the caller instead of ending the stream silently.
                if (producer.IsFaulted) producer.Wait();
            }
            finally
            {
                // Cancelling stops the producer loop, and disposing the stream unblocks a reader
                // waiting on a read. Each task then gets at most one second to finish, and any
                // task exceptions are discarded.
                cts.Cancel();
                try { stream.Dispose(); } catch { }
                try { producer.Wait(1000); } catch { }
                try { reader.Wait(1000); } catch { }
            }
        }

        /// <summary>
        /// Reads client text messages until the client stops sending or a read throws. Either way
        /// it cancels the shared source, which ends the send loop.
        /// </summary>
        private static void ReadFlowControlMessages(Stream stream, CockpitStreamFlowControl flow, CancellationTokenSource cts)
        {
            try
            {
                while (!cts.IsCancellationRequested && CockpitStreamWebSocket.ReadClientText(stream, out var text)) flow.ApplyClientMessage(text);
            }
            catch
            {
            }
            finally
            {
                cts.Cancel();
            }
        }

        /// <summary>
        /// The sequence starts at 0 and rises by one per frame. Each cycle is timed from its own
        /// start, so the time spent building the frame counts against the frame interval.
        /// </summary>
        private static void ProduceDiagnosticFrames(LatestFrameSlot slot, CockpitStreamMetrics metrics, string streamId, CockpitStreamOptions options, CancellationToken token)
        {
            long sequence = 0;
            while (!token.IsCancellationRequested)
            {
                var cycle = Stopwatch.StartNew();
                var frame = DiagnosticSvgFrameSource.Create(streamId, sequence++, options);
                slot.Publish(frame);
                metrics.Record(frame);
                SleepForFrameInterval(options, cycle);
            }
        }

        /// <summary>
        /// The token travels only in the X-Kebab-Token header to the remote host and never reaches
        /// the browser. Each complete message, reassembled from 64 KiB chunks, is relayed with its
        /// binary or text type kept. Browser messages are not forwarded to the remote host.
        /// </summary>
        private static async Task ProxyRemoteStream(RemoteStreamSession session, Stream browserStream)
        {
            using var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("X-Kebab-Token", session.RemoteToken);
            var uri = BuildRemoteWebSocketUri(session);
            await ws.ConnectAsync(uri, CancellationToken.None);
            CockpitStreamWebSocket.SendJson(browserStream, new { type = "hello", sessionId = session.Id, source = "remote-" + session.Source, remote = session.BaseUrl, protocol = "KBS1", codec = session.Codec, fpsTarget = session.Fps, quality = session.Quality });
            var buffer = new byte[64 * 1024];
            while (ws.State == WebSocketState.Open)
            {
                using (var ms = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        // A close from the remote ends the proxy, and the caller then closes the
                        // browser side.
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        if (result.Count > 0) ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    var bytes = ms.ToArray();
                    if (result.MessageType == WebSocketMessageType.Binary) CockpitStreamWebSocket.SendBinary(browserStream, bytes);
                    else if (result.MessageType == WebSocketMessageType.Text) CockpitStreamWebSocket.SendText(browserStream, Encoding.UTF8.GetString(bytes));
                }
            }
        }

        /// <summary>
        /// Unlike the proxy, this asks the remote for latest-frame flow and sends a ready message
        /// first. After each parsed frame it sends another ready carrying that frame's sequence, so
        /// the remote is paced one frame at a time. It stops once count frames are collected or the
        /// remote closes.
        /// </summary>
        private static async Task<List<CockpitStreamFrame>> CaptureRemoteFramesAsync(RemoteStreamSession session, int count)
        {
            using var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("X-Kebab-Token", session.RemoteToken);
            await ws.ConnectAsync(BuildRemoteWebSocketUri(session), CancellationToken.None).ConfigureAwait(false);
            await SendClientTextAsync(ws, "{\"type\":\"stream-control\",\"flow\":\"latest\"}").ConfigureAwait(false);
            await SendClientTextAsync(ws, "{\"type\":\"ready\"}").ConfigureAwait(false);
            var frames = new List<CockpitStreamFrame>();
            var buffer = new byte[64 * 1024];
            while (ws.State == WebSocketState.Open && frames.Count < count)
            {
                using (var ms = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close) return frames;
                        if (result.Count > 0) ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    var bytes = ms.ToArray();
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        var text = Encoding.UTF8.GetString(bytes);
                        // Any text message containing an "error" key aborts the capture with that
                        // text as the message, which callers turn into a 502. Other text messages,
                        // such as metrics, are skipped.
                        if (text.IndexOf("\"type\":\"error\"", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("\"error\"", StringComparison.OrdinalIgnoreCase) >= 0) throw new InvalidOperationException(text);
                        continue;
                    }
                    // A binary message that fails to parse is dropped, does not count toward
                    // count, and gets no ready reply.
                    if (result.MessageType == WebSocketMessageType.Binary && CockpitStreamWire.TryParseFrame(bytes, out var frame))
                    {
                        frames.Add(frame);
                        await SendClientTextAsync(ws, "{\"type\":\"ready\",\"sequence\":" + frame.Metadata.Sequence + "}").ConfigureAwait(false);
                    }
                }
            }
            // Failures while closing are ignored, because the frames are already collected.
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "capture complete", CancellationToken.None).ConfigureAwait(false); } catch { }
            return frames;
        }

        private static Task SendClientTextAsync(ClientWebSocket ws, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            return ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private static Uri BuildRemoteWebSocketUri(RemoteStreamSession session)
        {
            // Only the scheme, host and port of the base URL survive, because the path and query
            // are replaced below. https maps to wss and anything else maps to ws. "desktop" and
            // "browser" both use the desktop endpoint.
            var baseUri = new Uri(session.BaseUrl.TrimEnd('/') + "/");
            var builder = new UriBuilder(baseUri);
            builder.Scheme = baseUri.Scheme == "https" ? "wss" : "ws";
            builder.Path = session.Source == "diagnostic" ? "/api/ai/stream/diagnostic" : "/api/ai/stream/desktop";
            var parameters = new Dictionary<string, string>
            {
                ["fps"] = session.Fps.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["quality"] = session.Quality.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["codec"] = session.Codec
            };
            if (session.Width > 0) parameters["width"] = session.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (session.Height > 0) parameters["height"] = session.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // For example, fps 15, quality 80, codec avif and width 1280 give
            // "fps=15&quality=80&codec=avif&width=1280". Invariant culture keeps the digits plain,
            // and the token is never placed in the query.
            builder.Query = string.Join("&", parameters.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            return builder.Uri;
        }

        /// <summary>
        /// Does no clamping or codec checks: values pass straight into the options. Missing keys
        /// give 15, 80, 0, 0 and "avif".
        /// </summary>
        private static CockpitStreamOptions OptionsFromQuery(Dictionary<string, string> query, string source)
        {
            return new CockpitStreamOptions
            {
                Source = source,
                Fps = ReadInt(query, "fps", 15),
                Quality = ReadInt(query, "quality", 80),
                Width = ReadInt(query, "width", 0),
                Height = ReadInt(query, "height", 0),
                Codec = query.TryGetValue("codec", out var codec) ? codec : "avif"
            };
        }

        /// <summary>
        /// Sleeps coarsely until about 15 ms before the deadline, then yields, then spins through
        /// the last millisecond. With a 66.7 ms FrameInterval and 10 ms elapsed, 56.7 ms remain, so
        /// it calls Sleep(41) and loops. A frame that overran its interval returns at once, with no
        /// catch-up.
        /// </summary>
        private static void SleepForFrameInterval(CockpitStreamOptions options, Stopwatch frameTimer)
        {
            while (true)
            {
                var remaining = options.FrameInterval - frameTimer.Elapsed;
                if (remaining.TotalMilliseconds <= 0) return;
                if (remaining.TotalMilliseconds > 20) Thread.Sleep(Math.Max(1, (int)remaining.TotalMilliseconds - 15));
                else if (remaining.TotalMilliseconds > 1) Thread.Yield();
                else Thread.SpinWait(64);
            }
        }

        private static int ReadInt(Dictionary<string, string> query, string key, int fallback)
            => CockpitRequestParsing.ReadInt(query, key, fallback);

        /// <summary>
        /// Iterates over a ToArray snapshot so removals cannot disturb the enumeration. TryRemove
        /// simply returns false if another thread removed the entry first.
        /// </summary>
        private static void CleanupExpired()
        {
            var now = DateTime.UtcNow;
            foreach (var pair in RemoteSessions.ToArray()) if (pair.Value.ExpiresUtc <= now) { RemoteStreamSession ignored; RemoteSessions.TryRemove(pair.Key, out ignored); }
        }

        private static void WriteJson(KebabHttp.HTTPResponse res, int status, object payload)
        {
            // Serializes with the default System.Text.Json settings, so the property names appear
            // exactly as written in the anonymous objects.
            res.StatusCode = status;
            res.ContentType = "application/json; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
            res.Write(bytes, 0, bytes.Length);
        }

        private static void WriteBytes(KebabHttp.HTTPResponse res, int status, string contentType, byte[] bytes)
        {
            res.StatusCode = status;
            res.ContentType = contentType;
            // A null payload is written as an empty body with the given status and content type.
            if (bytes == null) bytes = Array.Empty<byte>();
            res.Write(bytes, 0, bytes.Length);
        }
    }
}
