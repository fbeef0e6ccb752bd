/*
 * Packs a CockpitStreamFrame into one byte array and parses it back. The layout is four magic
 * bytes, a little-endian 32-bit metadata length, the metadata as UTF-8 JSON, then the raw payload
 * to the end. BuildFrame and TryParseFrame share MaxMetadataBytes, so anything built within the
 * limit passes the parser's length check.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Kebab.Shared.Streaming;

public static class CockpitStreamWire
{
    public const string Magic = "KBS1";
    public const int MaxMetadataBytes = 64 * 1024;
    private const int HeaderBytes = 8;

    public static byte[] BuildFrame(CockpitStreamFrame frame)
    {
        if (frame == null) throw new ArgumentNullException(nameof(frame));
        var metadata = JsonSerializer.SerializeToUtf8Bytes(frame.Metadata);
        if (metadata.Length > MaxMetadataBytes) throw new InvalidOperationException("stream metadata exceeds KBS1 limit");
        var payload = frame.Payload ?? Array.Empty<byte>();
        // Example: 200 bytes of metadata and a 10,000-byte payload give 10,208 bytes, with the
        // payload starting at offset 208.
        var output = new byte[HeaderBytes + metadata.Length + payload.Length];
        output[0] = 0x4B; // K
        output[1] = 0x42; // B
        output[2] = 0x53; // S
        output[3] = 0x31; // 1
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(4, 4), (uint)metadata.Length);
        metadata.CopyTo(output.AsSpan(HeaderBytes));
        payload.CopyTo(output.AsSpan(HeaderBytes + metadata.Length));
        return output;
    }

    public static bool TryParseFrame(byte[] data, out CockpitStreamFrame? frame)
    {
        frame = null;
        if (data == null || data.Length < HeaderBytes) return false;
        if (data[0] != 0x4B || data[1] != 0x42 || data[2] != 0x53 || data[3] != 0x31) return false;
        var metadataLength = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4, 4));
        if (metadataLength > MaxMetadataBytes) return false;
        var metadataCount = (int)metadataLength;
        // Zero-length metadata, or a declared length that runs past the array, is rejected; the
        // payload may be empty.
        if (metadataCount <= 0 || HeaderBytes + metadataCount > data.Length) return false;
        try
        {
            var metadata = JsonSerializer.Deserialize<CockpitStreamFrameMetadata>(data.AsSpan(HeaderBytes, metadataCount));
            if (metadata == null) return false;
            var payloadLength = data.Length - HeaderBytes - metadataCount;
            var payload = new byte[payloadLength];
            Buffer.BlockCopy(data, HeaderBytes + metadataCount, payload, 0, payloadLength);
            frame = new CockpitStreamFrame(metadata, payload);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
