/*
 * Turns raw websocket messages into typed frames and builds outgoing resize and input payloads.
 * Binary messages, and text that is empty, not JSON, not an object, or an object without a type,
 * become Pty frames carrying the text unchanged. Recognised types map to input, resize or ping
 * frames. Other typed objects are marked Ignore. Seq, clientId and clientTs are read the same way
 * for every recognised type.
 */
using System.Text;
using System.Text.Json;

namespace Kebab.Shared.Ws;

/// <summary>Decoded websocket frame from a browser or CLI client.</summary>
public sealed class WebSocketFrame
{
    public WsFrameKind Kind { get; init; }
    public string Type { get; init; } = "";
    public string Text { get; init; } = "";
    public int Cols { get; init; }
    public int Rows { get; init; }
    public long Seq { get; init; } = -1;
    public string ClientId { get; init; } = "";
    public long ClientTs { get; init; }

    /// <summary>
    /// Seq defaults to -1, so a frame counts as identified only when the JSON carried a
    /// non-negative seq and a non-blank clientId.
    /// </summary>
    public bool HasReliableId => Seq >= 0 && !string.IsNullOrWhiteSpace(ClientId);

    public static WebSocketFrame Decode(byte[] data, bool isBinary)
    {
        // Binary data is never parsed as JSON; its bytes are passed on as UTF-8 text.
        if (isBinary) return new WebSocketFrame { Kind = WsFrameKind.Pty, Text = Encoding.UTF8.GetString(data ?? Array.Empty<byte>()) };
        return DecodeText(Encoding.UTF8.GetString(data ?? Array.Empty<byte>()));
    }

    public static WebSocketFrame DecodeText(string text)
    {
        if (string.IsNullOrEmpty(text)) return new WebSocketFrame { Kind = WsFrameKind.Pty, Text = "" };
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new WebSocketFrame { Kind = WsFrameKind.Pty, Text = text };
            var kind = "";
            if (root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
                kind = t.GetString() ?? "";
            var seq = ReadLong(root, "seq", -1);
            var clientId = ReadString(root, "clientId");
            var clientTs = ReadLong(root, "clientTs", 0);

            // Three input aliases collapse into the single Type "terminal-input"; a missing or
            // non-string text yields an empty payload.
            if (kind == "terminal-input" || kind == "pty-input" || kind == "input")
            {
                var payload = ReadString(root, "text");
                return new WebSocketFrame
                {
                    Kind = WsFrameKind.Pty,
                    Type = "terminal-input",
                    Text = payload,
                    Seq = seq,
                    ClientId = clientId,
                    ClientTs = clientTs,
                };
            }
            if (kind == "resize")
            {
                // Cols and rows fall back to 0 when absent, not numeric or not a whole int, e.g.
                // {"cols":80.5} gives Cols 0.
                var cols = root.TryGetProperty("cols", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var i) ? i : 0;
                var rows = root.TryGetProperty("rows", out var r) && r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out var j) ? j : 0;
                return new WebSocketFrame
                {
                    Kind = WsFrameKind.Control,
                    Type = "resize",
                    Cols = cols,
                    Rows = rows,
                    Seq = seq,
                    ClientId = clientId,
                    ClientTs = clientTs,
                };
            }
            if (kind == "terminal-ws-ping")
            {
                return new WebSocketFrame
                {
                    Kind = WsFrameKind.Control,
                    Type = "terminal-ws-ping",
                    Seq = seq,
                    ClientId = clientId,
                    ClientTs = clientTs,
                };
            }
            // A typed object with an unrecognised type keeps only its Type and no Text, so none of
            // its content is forwarded.
            if (kind.Length > 0)
                return new WebSocketFrame { Kind = WsFrameKind.Ignore, Type = kind };
            // Unknown object without type → passthrough as raw text
            return new WebSocketFrame { Kind = WsFrameKind.Pty, Text = text };
        }
        catch
        {
            // Text that fails to parse, such as raw keystrokes like "ls" followed by a newline,
            // lands here and is passed through as Pty text.
            return new WebSocketFrame { Kind = WsFrameKind.Pty, Text = text };
        }
    }

    /// <summary>Builds the two owned control messages the broker may synthesize.</summary>
    public static (byte[] Bytes, bool Text) BuildResize(int cols, int rows)
    {
        // Serialized with default options, so names stay as written, e.g.
        // {"type":"resize","cols":120,"rows":40}.
        var obj = new { type = "resize", cols, rows };
        var json = JsonSerializer.Serialize(obj);
        return (Encoding.UTF8.GetBytes(json), false);
    }

    public static (byte[] Bytes, bool Text) BuildPty(string text) =>
        (Encoding.UTF8.GetBytes(text ?? ""), true);

    private static string ReadString(JsonElement root, string name)
    {
        if (root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String)
            return v.GetString() ?? "";
        return "";
    }

    private static long ReadLong(JsonElement root, string name, long fallback)
    {
        if (!root.TryGetProperty(name, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)) return l;
        // Numeric strings are accepted too, so "seq":"42" reads as 42; fractional numbers and
        // anything else return the fallback.
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var l2)) return l2;
        return fallback;
    }
}
