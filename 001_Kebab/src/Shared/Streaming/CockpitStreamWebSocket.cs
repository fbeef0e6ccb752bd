/*
 * Implements the server side of a minimal WebSocket connection over a raw stream. TryAccept or
 * WriteUpgradeError answers an HTTP upgrade request whose text the caller has already read. After
 * that, the Send methods write single unmasked frames and the Read methods decode masked client
 * frames. No state is kept between calls, so the caller must write and read whole frames in turn
 * on one stream.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Kebab.Shared.Streaming;

public static class CockpitStreamWebSocket
{
    /// <summary>
    /// Fixed suffix the protocol requires after the client key before hashing; changing it makes
    /// every client reject the handshake.
    /// </summary>
    private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    public static bool TryAccept(string requestText, NetworkStream stream, out string error)
    {
        error = "";
        if (stream == null) { error = "stream missing"; return false; }
        var key = ReadHeader(requestText, "Sec-WebSocket-Key");
        if (string.IsNullOrWhiteSpace(key)) { error = "Sec-WebSocket-Key missing"; return false; }
        // The accept value is Base64 of the SHA-1 of the trimmed client key followed by the
        // suffix; the client checks it against its own computation. Apart from a null stream, a
        // missing key is the only case that fails.
        var sha1 = SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + WebSocketGuid));
        var accept = Convert.ToBase64String(sha1);
        var response =
            "HTTP/1.1 101 Switching Protocols\r\n" +
            "Upgrade: websocket\r\n" +
            "Connection: Upgrade\r\n" +
            "Sec-WebSocket-Accept: " + accept + "\r\n\r\n";
        var bytes = Encoding.ASCII.GetBytes(response);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
        return true;
    }

    public static void WriteUpgradeError(NetworkStream stream, int status, string message)
    {
        if (stream == null) return;
        var reason = status switch
        {
            400 => "Bad Request",
            404 => "Not Found",
            409 => "Conflict",
            500 => "Internal Server Error",
            501 => "Not Implemented",
            _ => "Error"
        };
        // Falls back to the reason phrase when message is null. Content-Length counts UTF-8 bytes,
        // so non-ASCII messages are sized correctly.
        var body = Encoding.UTF8.GetBytes(message ?? reason);
        var header =
            $"HTTP/1.1 {status} {reason}\r\n" +
            "Content-Type: text/plain; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Connection: close\r\n\r\n";
        var head = Encoding.ASCII.GetBytes(header);
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    public static void SendJson(Stream stream, object payload)
    {
        SendFrame(stream, opcode: 0x1, JsonSerializer.SerializeToUtf8Bytes(payload));
    }

    public static void SendText(Stream stream, string text)
    {
        SendFrame(stream, opcode: 0x1, Encoding.UTF8.GetBytes(text ?? ""));
    }

    public static void SendBinary(Stream stream, byte[] payload)
    {
        SendFrame(stream, opcode: 0x2, payload ?? Array.Empty<byte>());
    }

    public static void SendClose(Stream stream)
    {
        // Exceptions are swallowed so closing an already broken connection does not throw out of
        // cleanup code.
        try
        {
            SendFrame(stream, opcode: 0x8, Array.Empty<byte>());
        }
        catch { }
    }

    public static bool ReadClientText(Stream stream, out string text)
    {
        text = "";
        if (stream == null) return false;
        var first = stream.ReadByte();
        if (first < 0) return false;
        var second = stream.ReadByte();
        if (second < 0) return false;
        var opcode = first & 0x0F;
        // A close frame ends reading with false; any other non-text frame is consumed and returns
        // true with empty text.
        if (opcode == 0x8) return false;
        var masked = (second & 0x80) != 0;
        ulong len = (ulong)(second & 0x7F);
        if (len == 126)
        {
            var ext = ReadExact(stream, 2);
            len = BinaryPrimitives.ReadUInt16BigEndian(ext);
        }
        else if (len == 127)
        {
            var ext = ReadExact(stream, 8);
            len = BinaryPrimitives.ReadUInt64BigEndian(ext);
        }
        // Payloads over 64 KiB are rejected before allocating, which also keeps the later int cast
        // in range.
        if (len > 64 * 1024) throw new InvalidDataException("client control frame too large");
        var mask = masked ? ReadExact(stream, 4) : Array.Empty<byte>();
        var payload = ReadExact(stream, (int)len);
        if (masked)
        {
            // Client frames are XOR-masked with a 4-byte key applied cyclically, e.g. payload byte
            // 5 is unmasked with mask[1].
            for (var i = 0; i < payload.Length; i++)
                payload[i] ^= mask[i % 4];
        }
        if (opcode != 0x1)
        {
            return true;
        }
        text = Encoding.UTF8.GetString(payload);
        return true;
    }

    public static bool ReadClientFrame(Stream stream, out int opcode, out byte[] payload)
    {
        opcode = 0;
        payload = Array.Empty<byte>();
        if (stream == null) return false;
        int first, second, frameOpcode;
        bool masked;
        ulong len;
        byte[] mask, data;
        // Ping and pong frames are read and discarded without a reply. The loop runs until a data
        // frame arrives; a close frame or end of stream returns false.
        do
        {
            first = stream.ReadByte();
            if (first < 0) return false;
            second = stream.ReadByte();
            if (second < 0) return false;
            frameOpcode = first & 0x0F;
            if (frameOpcode == 0x8) return false;
            masked = (second & 0x80) != 0;
            len = (ulong)(second & 0x7F);
            if (len == 126)
            {
                var ext = ReadExact(stream, 2);
                len = BinaryPrimitives.ReadUInt16BigEndian(ext);
            }
            else if (len == 127)
            {
                var ext = ReadExact(stream, 8);
                len = BinaryPrimitives.ReadUInt64BigEndian(ext);
            }
            // The limit here is 1 MiB, against 64 KiB in ReadClientText.
            if (len > 1024 * 1024) throw new InvalidDataException("client frame too large");
            mask = masked ? ReadExact(stream, 4) : Array.Empty<byte>();
            data = ReadExact(stream, (int)len);
            if (masked)
            {
                for (var i = 0; i < data.Length; i++)
                    data[i] ^= mask[i % 4];
            }
        } while (frameOpcode == 0x9 || frameOpcode == 0xA);
        opcode = frameOpcode;
        payload = data;
        return true;
    }

    private static void SendFrame(Stream stream, byte opcode, byte[] payload)
    {
        if (stream == null) return;
        if (payload == null) payload = Array.Empty<byte>();
        Span<byte> header = stackalloc byte[10];
        // The high bit sets FIN, so each message goes out as one unfragmented frame. The mask bit
        // in header[1] stays clear because server frames are sent unmasked.
        header[0] = (byte)(0x80 | opcode);
        int headerLength;
        if (payload.Length <= 125)
        {
            header[1] = (byte)payload.Length;
            headerLength = 2;
        }
        else if (payload.Length <= ushort.MaxValue)
        {
            header[1] = 126;
            BinaryPrimitives.WriteUInt16BigEndian(header.Slice(2, 2), (ushort)payload.Length);
            headerLength = 4;
        }
        else
        {
            header[1] = 127;
            BinaryPrimitives.WriteUInt64BigEndian(header.Slice(2, 8), (ulong)payload.Length);
            headerLength = 10;
        }
        stream.Write(header.Slice(0, headerLength));
        if (payload.Length > 0)
            stream.Write(payload, 0, payload.Length);
        stream.Flush();
    }

    private static byte[] ReadExact(Stream stream, int length)
    {
        var buffer = new byte[length];
        var offset = 0;
        // Read may return fewer bytes than asked, so this loops. A zero read means the peer closed
        // mid-frame and throws EndOfStreamException.
        while (offset < length)
        {
            var n = stream.Read(buffer, offset, length - offset);
            if (n <= 0) throw new EndOfStreamException();
            offset += n;
        }
        return buffer;
    }

    private static string ReadHeader(string requestText, string name)
    {
        if (string.IsNullOrEmpty(requestText) || string.IsNullOrEmpty(name)) return "";
        var prefix = name + ":";
        // Lines are split on CRLF or LF, trimmed and matched by case-insensitive name prefix. The
        // first match wins, and a missing header gives an empty string.
        return requestText
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(l => l.Substring(prefix.Length).Trim())
            .FirstOrDefault() ?? "";
    }
}
