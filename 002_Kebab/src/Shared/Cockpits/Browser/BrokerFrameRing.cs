using System.Text;

namespace Kebab.Shared.Cockpits.Browser;

/// <summary>Geometry of the broker-owned cross-host frame ring. Discovery stays on CDP; pixels move here.</summary>
public static class BrokerFrameRingGeometry
{
    public const int SlotCount = 4;
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes, and the packed record includes the 8-byte header plus the
    /// id.
    /// </summary>
    public const int SlotCapacityBytes = 4 << 20; // 4 MiB JPEG max per slot

    /// <summary>
    /// Pid 42 gives "kebab-broker-pid42-frames", so every broker process gets its own ring.
    /// </summary>
    public static string RingName(int brokerPid) => $"kebab-broker-pid{brokerPid}-frames";
}

/// <summary>
/// Ring slot payload format.
/// <code>
/// [0..3]   magic "KBTF"
/// [4..7]   int32 LE target id UTF-8 byte length (0 = unknown / legacy single-slot)
/// [8..]    target id UTF-8
/// [8+n..]  JPEG
/// </code>
/// Legacy records were raw JPEG only; readers treat those as target id "".
/// </summary>
public static class BrokerFrameRecord
{
    private static readonly byte[] Magic = { 0x4B, 0x42, 0x54, 0x46 }; // KBTF

    public static byte[] Pack(byte[] jpeg, string targetId)
    {
        // Empty input is returned without a header and is never framed.
        if (jpeg == null || jpeg.Length == 0)
            return jpeg ?? Array.Empty<byte>();
        var id = Encoding.UTF8.GetBytes(targetId ?? "");
        var n = id.Length;
        // An id of 2 UTF-8 bytes and a 1000-byte JPEG make 8 + 2 + 1000 = 1010 bytes.
        var buf = new byte[8 + n + jpeg.Length];
        Buffer.BlockCopy(Magic, 0, buf, 0, Magic.Length);
        // The id length is stored little-endian, and TryUnpack reads it back in the same byte
        // order.
        buf[4] = (byte)(n & 0xff);
        buf[5] = (byte)((n >> 8) & 0xff);
        buf[6] = (byte)((n >> 16) & 0xff);
        buf[7] = (byte)((n >> 24) & 0xff);
        if (n > 0) Buffer.BlockCopy(id, 0, buf, 8, n);
        Buffer.BlockCopy(jpeg, 0, buf, 8 + n, jpeg.Length);
        return buf;
    }

    /// <summary>Decode a slot into JPEG bytes + optional composite tab id.</summary>
    /// <param name="length">Byte count from the ring length-prefix (not the full slot capacity).</param>
    public static bool TryUnpack(byte[] record, int length, out byte[] jpeg, out string targetId)
    {
        jpeg = Array.Empty<byte>();
        targetId = "";
        if (record == null || length <= 0)
            return false;
        // A JPEG begins with FF D8, so a raw legacy frame can never match the magic bytes.
        if (length < 8 || record[0] != Magic[0] || record[1] != Magic[1] || record[2] != Magic[2] || record[3] != Magic[3])
        {
            // Legacy: entire slice is JPEG
            jpeg = new byte[length];
            Buffer.BlockCopy(record, 0, jpeg, 0, length);
            return true;
        }
        var idLen = record[4] | (record[5] << 8) | (record[6] << 16) | (record[7] << 24);
        // A high bit set in byte 7 makes idLen negative, which is rejected together with lengths
        // that run past the record.
        if (idLen < 0 || 8 + idLen > length)
            return false;
        targetId = idLen == 0 ? "" : Encoding.UTF8.GetString(record, 8, idLen);
        var jpegLen = length - 8 - idLen;
        // A header with no JPEG bytes after it is rejected, not returned as an empty frame.
        if (jpegLen <= 0)
            return false;
        jpeg = new byte[jpegLen];
        Buffer.BlockCopy(record, 8 + idLen, jpeg, 0, jpegLen);
        return true;
    }
}

/// <summary>Read width×height from JPEG SOF markers (cockpit stage aspect uses these).</summary>
public static class JpegFrameDimensions
{
    public static bool TryRead(ReadOnlySpan<byte> jpeg, out int width, out int height)
    {
        width = 0;
        height = 0;
        // The data must open with the FF D8 start-of-image marker.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            return false;
        var i = 2;
        while (i + 3 < jpeg.Length)
        {
            while (i < jpeg.Length && jpeg[i] != 0xFF)
                i++;
            // Runs of FF fill bytes before a marker code are skipped.
            while (i < jpeg.Length && jpeg[i] == 0xFF)
                i++;
            if (i >= jpeg.Length)
                break;
            var marker = jpeg[i++];
            // The search stops at end of image or start of scan; entropy-coded data follows a scan
            // and is not searched for a frame header.
            if (marker == 0xD9 || marker == 0xDA)
                break;
            // TEM, RST0 to RST7 and SOI are standalone markers with no length field.
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8))
                continue;
            if (i + 1 >= jpeg.Length)
                break;
            // The big-endian length counts its own two bytes, which is why i advances by segLen
            // from the length field.
            var segLen = (jpeg[i] << 8) | jpeg[i + 1];
            if (segLen < 2 || i + segLen > jpeg.Length)
                break;
            if (IsStartOfFrame(marker) && segLen >= 7)
            {
                // The frame header is laid out as length (2 bytes), precision (1), height (2) and
                // width (2); segLen >= 7 keeps these reads inside the segment.
                height = (jpeg[i + 3] << 8) | jpeg[i + 4];
                width = (jpeg[i + 5] << 8) | jpeg[i + 6];
                // A zero height, which a JPEG can leave to a later marker, is reported as failure.
                return width > 0 && height > 0;
            }
            i += segLen;
        }
        width = 0;
        height = 0;
        return false;
    }

    /// <summary>
    /// C4, C8 and CC share the Cx range but are not frame headers, so they are left out.
    /// </summary>
    private static bool IsStartOfFrame(byte marker) =>
        marker is 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7
            or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF;
}

/// <summary>Policy flags passed from the broker/host when launching Chrome for discovery.</summary>
public static class BrowserChromeResourcePolicy
{
    /// <summary>Target screencast rate (broker host: 30 fps → GPU encode ≤30 Hz, not 60+).</summary>
    public const int ScreencastTargetFps = 30;
    /// <summary>Every screencast frame is committed; rate is capped by fps param alone.</summary>
    public const int ScreencastEveryNthFrame = 1;

    /// <summary>
    /// Headless Chrome on Windows: default <c>--disable-gpu</c> uses SwiftShader and burns CPU for rasterize+JPEG.
    /// Prefer hardware GL in the headless GPU process; screencast JPEG encode still runs in Chrome's GPU/compositor
    /// (not our .NET host), so host CPU stays low while stage is smooth.
    /// </summary>
    public static IReadOnlyList<string> HeadlessGpuArguments(bool isWindows)
    {
        // Outside Windows the GPU stays disabled; every GPU flag below applies to Windows only.
        if (!isWindows)
            return new[] { "--disable-gpu" };
        // No --disable-gpu: headless GPU + GL composite; JPEG encode stays in Chrome's render/gpu processes.
        // Keep WebGPU/WebGL castable like a normal tab (ANGLE D3D11: may still be Disabled on some drivers).
        return new[]
        {
            "--enable-gpu-rasterization",
            "--enable-zero-copy",
            "--ignore-gpu-blocklist",
            "--force_high_performance_gpu"
            ,
            // Prefer native D3D11 ANGLE so WebGPU stays enabled while WebGL renders in the same GPU process.
            "--use-angle=d3d11",
            // Allow WebGPU and treat the local HTTP host as a secure context.
            "--enable-unsafe-webgpu",
            "--unsafely-treat-insecure-origin-as-secure=http://127.0.0.1:8081,http://localhost:8081",
        };
    }
}
