/*
 * Frames a CDP reply as an 8-byte header followed by the UTF-8 JSON payload: four bytes of request
 * id, then four bytes of payload length, both little-endian.
 */
using System;
using System.Text;

namespace Kebab.Shared.Cockpits.Browser;

public static class CdpReplyRingProtocol
{
    public const int RingCapacityBytes = 256 * 1024;
    public const int WriteChunkBytes = 64 * 1024;
    public const int MaxPayloadBytes = 64 * 1024 * 1024;
    public const int HeaderBytes = 8;

    public static byte[] Pack(int requestId, string json)
    {
        var payload = Encoding.UTF8.GetBytes(json ?? "");
        // The limit applies to encoded bytes, not characters; null json gives a bare 8-byte frame
        // with length 0.
        if (payload.Length > MaxPayloadBytes)
            throw new ArgumentOutOfRangeException(nameof(json), $"CDP reply exceeds {MaxPayloadBytes} bytes");
        var framed = new byte[HeaderBytes + payload.Length];
        // Example: requestId 258 becomes the bytes 02 01 00 00; negative ids keep their
        // two's-complement bytes.
        framed[0] = unchecked((byte)requestId); framed[1] = unchecked((byte)(requestId >> 8));
        framed[2] = unchecked((byte)(requestId >> 16)); framed[3] = unchecked((byte)(requestId >> 24));
        framed[4] = unchecked((byte)payload.Length); framed[5] = unchecked((byte)(payload.Length >> 8));
        framed[6] = unchecked((byte)(payload.Length >> 16)); framed[7] = unchecked((byte)(payload.Length >> 24));
        Buffer.BlockCopy(payload, 0, framed, HeaderBytes, payload.Length);
        return framed;
    }
}
