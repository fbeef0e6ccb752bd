/*
 * Defines the layout of the broker's latest-frame ring and of the bytes stored in each slot.
 * BrokerFrameRecord.Pack prefixes a JPEG with a four-byte magic, a little-endian 32-bit length and
 * the UTF-8 target id. TryUnpack reverses this, and treats bytes without the magic as a bare JPEG.
 * JpegFrameDimensions reads width and height from a JPEG's frame header without decoding the
 * image.
 */
using System;
using System.Text;

namespace Kebab.Shared.Cockpits.Browser;

/// <summary>
/// broker が kebab サーバへ渡す最新フレーム ring のジオメトリ（スロット数・スロット容量・名前）。
/// </summary>
public static class BrokerFrameRingGeometry
{
    public const int SlotCount = 4;
    public const int SlotCapacityBytes = 4 * 1024 * 1024;

    /// <summary>
    /// The name differs per broker process id; for example, pid 1234 gives
    /// "kebab-broker-pid1234-frames".
    /// </summary>
    public static string RingName(int brokerPid) => $"kebab-broker-pid{brokerPid}-frames";
}

/// <summary>ring 上の 1 フレーム分のレコード（マジック + targetId + JPEG）。
/// 4 バイトマジックが無い record は従来フォーマットの JPEG とみなす。</summary>
public static class BrokerFrameRecord
{
    private static readonly byte[] Magic = { 0x4B, 0x42, 0x54, 0x46 }; // "KBTF"

    /// <summary>
    /// A null or empty JPEG is returned with no header, and null becomes an empty array. Example:
    /// targetId "ab" and a 100-byte JPEG give a 110-byte record whose bytes 4–7 are 02 00 00 00. A
    /// null targetId writes length 0 and no id bytes.
    /// </summary>
    public static byte[] Pack(byte[]? jpeg, string? targetId)
    {
        if (jpeg == null || jpeg.Length == 0) return jpeg ?? Array.Empty<byte>();
        byte[] targetBytes = Encoding.UTF8.GetBytes(targetId ?? "");
        var record = new byte[8 + targetBytes.Length + jpeg.Length];
        Buffer.BlockCopy(Magic, 0, record, 0, Magic.Length);
        record[4] = (byte)(targetBytes.Length & 0xFF);
        record[5] = (byte)((targetBytes.Length >> 8) & 0xFF);
        record[6] = (byte)((targetBytes.Length >> 16) & 0xFF);
        record[7] = (byte)((targetBytes.Length >> 24) & 0xFF);
        if (targetBytes.Length > 0)
            Buffer.BlockCopy(targetBytes, 0, record, 8, targetBytes.Length);
        Buffer.BlockCopy(jpeg, 0, record, 8 + targetBytes.Length, jpeg.Length);
        return record;
    }

    /// <summary>
    /// Only the first length bytes of record are read, so a larger buffer can be passed. Returns
    /// false for a null record, a non-positive length, a length field that is negative or runs past
    /// length, or a tagged record with no JPEG bytes after the id.
    /// </summary>
    public static bool TryUnpack(byte[]? record, int length, out byte[] jpeg, out string targetId)
    {
        jpeg = Array.Empty<byte>();
        targetId = "";
        if (record == null || length <= 0) return false;
        if (length < 8 || record[0] != Magic[0] || record[1] != Magic[1] || record[2] != Magic[2] || record[3] != Magic[3])
        {
            // 旧形式: record 全体が JPEG。
            jpeg = new byte[length];
            Buffer.BlockCopy(record, 0, jpeg, 0, length);
            return true;
        }
        // Reassembles the little-endian length written by Pack. A set top bit makes the value
        // negative, which the next check rejects; for example, a record of length 110 with
        // targetLen 2 leaves 100 JPEG bytes.
        int targetLen = record[4] | (record[5] << 8) | (record[6] << 16) | (record[7] << 24);
        if (targetLen < 0 || 8 + targetLen > length) return false;
        targetId = targetLen == 0 ? "" : Encoding.UTF8.GetString(record, 8, targetLen);
        int jpegLen = length - 8 - targetLen;
        if (jpegLen <= 0) return false;
        jpeg = new byte[jpegLen];
        Buffer.BlockCopy(record, 8 + targetLen, jpeg, 0, jpegLen);
        return true;
    }
}

/// <summary>JPEG ヘッダから width/height を読み取る超軽量実装（SOF マーカー走査）。</summary>
public static class JpegFrameDimensions
{
    /// <summary>
    /// Requires the FF D8 start bytes, then walks marker segments by their big-endian lengths until
    /// a frame header gives the size. It stops at end-of-image, at start-of-scan, or on a truncated
    /// or malformed segment, and then returns false with both outputs 0.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> jpeg, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return false;
        int i = 2;
        while (i + 3 < jpeg.Length)
        {
            while (i < jpeg.Length && jpeg[i] != 0xFF) i++;
            while (i < jpeg.Length && jpeg[i] == 0xFF) i++;
            if (i >= jpeg.Length) break;
            byte marker = jpeg[i++];
            if (marker == 0xD9 || marker == 0xDA) break; // EOI / SOS
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8)) continue; // 引数なしマーカー
            if (i + 1 >= jpeg.Length) break;
            // The length counts its own two bytes, so i + segLen lands on the next marker.
            int segLen = (jpeg[i] << 8) | jpeg[i + 1];
            if (segLen < 2 || i + segLen > jpeg.Length) break;
            if (IsStartOfFrame(marker) && segLen >= 7)
            {
                // Within a frame header, i+3..4 hold the height and i+5..6 the width; segLen >= 7
                // keeps both inside the segment.
                height = (jpeg[i + 3] << 8) | jpeg[i + 4];
                width = (jpeg[i + 5] << 8) | jpeg[i + 6];
                return width > 0 && height > 0;
            }
            i += segLen;
        }
        width = height = 0;
        return false;
    }

    private static bool IsStartOfFrame(byte marker)
    {
        switch (marker)
        {
            case 0xC0: case 0xC1: case 0xC2: case 0xC3:
            case 0xC5: case 0xC6: case 0xC7:
            case 0xC9: case 0xCA: case 0xCB:
            case 0xCD: case 0xCE: case 0xCF:
                return true;
            default:
                return false;
        }
    }
}
