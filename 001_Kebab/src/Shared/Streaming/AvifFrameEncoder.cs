/*
 * Encodes one RGBA frame to AVIF on Linux by calling the native libavif library through P/Invoke.
 * Results come back as bytes, timing and a status note in an AvifEncodeResult, rather than as
 * exceptions for the failure types it catches. EncodeRgba first validates the frame. It then
 * installs a one-time DLL import resolver that maps the "avif" import name to one of several
 * library file names, converts the pixels into a YUV 4:2:0 image, configures an encoder by writing
 * straight into its native memory, and copies the encoded bytes into a managed array. A finally
 * block releases each native handle and the pinned pixel buffer on success and on failure alike.
 * IsAvailable probes the same library names without encoding anything.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Kebab.Shared.Streaming;

/// <summary>
/// Outcome of one encode call. A new instance starts with Ok false and an empty Payload. Only the
/// success path sets Ok and fills Payload. Note always describes the outcome, and EncodeMs covers
/// the time up to success or failure.
/// </summary>
public sealed class AvifEncodeResult
{
    public bool Ok { get; set; }
    public double EncodeMs { get; set; }
    public byte[] Payload { get; set; } = Array.Empty<byte>();
    public string Note { get; set; } = "";
}

/// <summary>
/// Optional Linux-only libavif encoder.
/// If libavif is absent or incompatible, every call fails closed.
/// </summary>
public static class AvifFrameEncoder
{
    /// <summary>
    /// Integer values passed directly to libavif calls or written into its structs, so they must
    /// equal the library's own enum values.
    /// </summary>
    private const int AvifResultOk = 0;
    private const int AvifPixelFormatYuv420 = 3;
    private const int AvifRgbFormatRgba = 1;
    private const int AvifSpeedFastest = 10;
    /// <summary>
    /// Flag that goes from 0 to 1 once, through Interlocked.Exchange, so only the first caller ever
    /// tries to register the resolver.
    /// </summary>
    private static int _resolverInstalled;

    public static bool IsAvailable
    {
        get
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return false;
            }
            InstallResolver();
            // Loads and then frees the library on every read, so the answer reflects the current
            // machine rather than a cached result.
            if (!TryLoadAvif(out IntPtr handle))
            {
                return false;
            }
            NativeLibrary.Free(handle);
            return true;
        }
    }

    public static AvifEncodeResult EncodeRgba(byte[] rgba, int width, int height, int quality)
    {
        var result = new AvifEncodeResult();
        // The frame needs at least width*height*4 bytes. For example, 1920x1080 needs 8,294,400.
        // This check runs before the try, so an overflow in the checked multiply is not turned
        // into a failed result.
        if (rgba == null || width <= 0 || height <= 0 || rgba.Length < checked(width * height * 4))
        {
            result.Note = "invalid RGBA frame";
            return result;
        }
        // Validation comes before the platform check, so a bad frame is reported as invalid on
        // every OS.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            result.Note = "libavif direct encoder is enabled on Linux only";
            return result;
        }

        // Must run before the first AvifNative call, so the runtime resolves the "avif" import
        // through the candidate file names.
        InstallResolver();
        var stopwatch = Stopwatch.StartNew();
        IntPtr image = IntPtr.Zero;
        IntPtr encoder = IntPtr.Zero;
        AvifRwData output = default;
        GCHandle pinned = default;
        try
        {
            image = AvifNative.AvifImageCreate(width, height, 8, AvifPixelFormatYuv420);
            if (image == IntPtr.Zero)
            {
                return Fail(result, stopwatch, "avifImageCreate returned null");
            }

            // Pinning stops the GC from moving the array while native code reads from the address
            // stored in rgb.Pixels. The handle stays allocated until the finally block.
            pinned = GCHandle.Alloc(rgba, GCHandleType.Pinned);
            var rgb = default(AvifRgbImage);
            // The defaults are taken from the created image, and the fields below then override
            // format, alpha handling, the pixel pointer and the stride.
            AvifNative.AvifRgbImageSetDefaults(ref rgb, image);
            rgb.Format = AvifRgbFormatRgba;
            rgb.IgnoreAlpha = 1;
            rgb.Pixels = pinned.AddrOfPinnedObject();
            // Rows are tightly packed, with no padding. A width of 1920 gives a stride of 7680
            // bytes.
            rgb.RowBytes = checked((uint)(width * 4));
            int status = AvifNative.AvifImageRgbToYuv(image, ref rgb);
            if (status != AvifResultOk)
            {
                return Fail(result, stopwatch, "avifImageRGBToYUV: " + AvifNative.ResultToString(status));
            }

            encoder = AvifNative.AvifEncoderCreate();
            if (encoder == IntPtr.Zero)
            {
                return Fail(result, stopwatch, "avifEncoderCreate returned null");
            }
            // Must happen after creation and before AvifEncoderWrite, because the settings are
            // poked into the encoder's memory.
            ConfigureEncoder(encoder, quality);
            status = AvifNative.AvifEncoderWrite(encoder, image, ref output);
            if (status != AvifResultOk)
            {
                return Fail(result, stopwatch, "avifEncoderWrite: " + AvifNative.ResultToString(status));
            }

            // The native size is converted checked, so a payload over int.MaxValue raises
            // OverflowException, which the filter below turns into a failed result.
            int length = checked((int)output.Size.ToUInt64());
            var payload = new byte[length];
            // An empty output skips Marshal.Copy, so a null Data pointer is never read.
            if (length > 0)
            {
                Marshal.Copy(output.Data, payload, 0, length);
            }
            stopwatch.Stop();
            result.Ok = true;
            result.Payload = payload;
            result.EncodeMs = stopwatch.Elapsed.TotalMilliseconds;
            // With quality 80, this yields "libavif direct yuv420 speed10 quantizer13".
            result.Note = $"libavif direct yuv420 speed{AvifSpeedFastest} quantizer{QualityToQuantizer(quality)}";
            return result;
        }
        catch (DllNotFoundException ex)
        {
            return Fail(result, stopwatch, "libavif unavailable: " + ex.GetType().Name);
        }
        catch (EntryPointNotFoundException ex)
        {
            return Fail(result, stopwatch, "libavif ABI mismatch: " + ex.GetType().Name);
        }
        catch (Exception ex) when (ex is BadImageFormatException or OverflowException or SEHException)
        {
            return Fail(result, stopwatch, "libavif encode failed: " + ex.GetType().Name);
        }
        finally
        {
            // output starts as default, so Data is non-zero only if AvifEncoderWrite filled it.
            // Its buffer is freed by libavif, not by the GC.
            if (output.Data != IntPtr.Zero)
            {
                AvifNative.AvifRwDataFree(ref output);
            }
            if (encoder != IntPtr.Zero)
            {
                AvifNative.AvifEncoderDestroy(encoder);
            }
            if (image != IntPtr.Zero)
            {
                AvifNative.AvifImageDestroy(image);
            }
            if (pinned.IsAllocated)
            {
                pinned.Free();
            }
        }
    }

    /// <summary>
    /// Stops the timer so EncodeMs records how long the attempt ran before failing. A null note
    /// falls back to a generic message.
    /// </summary>
    private static AvifEncodeResult Fail(AvifEncodeResult result, Stopwatch sw, string note)
    {
        sw.Stop();
        result.Ok = false;
        result.EncodeMs = sw.Elapsed.TotalMilliseconds;
        result.Note = note ?? "avif encode failed";
        return result;
    }

    /// <summary>
    /// Writes settings directly at fixed byte offsets inside the native encoder object, so these
    /// offsets must match the loaded library's struct layout. Setting min and max to the same value
    /// pins the quantizer to one level.
    /// </summary>
    private static void ConfigureEncoder(IntPtr encoder, int quality)
    {
        int quantizer = QualityToQuantizer(quality);
        // Clamps the processor count to 1..8, so 16 cores gives 8 and 1 core gives 1.
        Marshal.WriteInt32(encoder, 4, Math.Clamp(Environment.ProcessorCount, 1, 8));
        Marshal.WriteInt32(encoder, 8, quantizer);      // minQuantizer
        Marshal.WriteInt32(encoder, 12, quantizer);     // maxQuantizer
        Marshal.WriteInt32(encoder, 16, quantizer);     // minQuantizerAlpha
        Marshal.WriteInt32(encoder, 20, quantizer);     // maxQuantizerAlpha
        Marshal.WriteInt32(encoder, 24, 0);             // tileRowsLog2
        Marshal.WriteInt32(encoder, 28, 0);             // tileColsLog2
        Marshal.WriteInt32(encoder, 32, AvifSpeedFastest);
        Marshal.WriteInt32(encoder, 36, 0);             // keyframeInterval
        Marshal.WriteInt64(encoder, 40, 1000L);        // timescale
    }

    /// <summary>
    /// Maps quality 1..100 onto quantizer 63..0 as round((100-q)*63/100). A quality of 0 or less
    /// becomes 80. For example, 80 gives 12.6, rounded to 13; 100 gives 0; 1 gives 62; 150 is
    /// clamped to 100 and gives 0.
    /// </summary>
    private static int QualityToQuantizer(int quality)
    {
        int q = Math.Clamp(quality <= 0 ? 80 : quality, 1, 100);
        return Math.Clamp((int)Math.Round((100 - q) * 63.0 / 100.0), 0, 63);
    }

    private static void InstallResolver()
    {
        // Later calls return here even if the first registration threw, so registration is
        // attempted only once per process.
        if (Interlocked.Exchange(ref _resolverInstalled, 1) != 0)
        {
            return;
        }
        try
        {
            // Only the "avif" name, compared case-insensitively, is redirected. Returning
            // IntPtr.Zero lets the runtime fall back to its default probing.
            NativeLibrary.SetDllImportResolver(typeof(AvifFrameEncoder).Assembly, (libraryName, assembly, searchPath) =>
                string.Equals(libraryName, "avif", StringComparison.OrdinalIgnoreCase)
                    ? TryLoadAvif(out IntPtr handle) ? handle : IntPtr.Zero
                    : IntPtr.Zero);
        }
        catch (InvalidOperationException)
        {
            // Another resolver may already be installed by the host; fall back
            // to runtime dynamic loading.  Encode will fail closed if absent.
        }
    }

    /// <summary>
    /// Tries the three names in order and returns the first handle that loads. The caller owns that
    /// handle.
    /// </summary>
    private static bool TryLoadAvif(out IntPtr handle)
    {
        foreach (string name in new[] { "libavif.so.13", "libavif.so", "avif" })
        {
            if (NativeLibrary.TryLoad(name, out handle))
            {
                return true;
            }
        }
        handle = IntPtr.Zero;
        return false;
    }

    private static class AvifNative
    {
        [DllImport("avif", EntryPoint = "avifImageCreate", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AvifImageCreate(int width, int height, int depth, int yuvFormat);

        [DllImport("avif", EntryPoint = "avifImageDestroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void AvifImageDestroy(IntPtr image);

        [DllImport("avif", EntryPoint = "avifRGBImageSetDefaults", CallingConvention = CallingConvention.Cdecl)]
        public static extern void AvifRgbImageSetDefaults(ref AvifRgbImage rgb, IntPtr image);

        [DllImport("avif", EntryPoint = "avifImageRGBToYUV", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AvifImageRgbToYuv(IntPtr image, ref AvifRgbImage rgb);

        [DllImport("avif", EntryPoint = "avifEncoderCreate", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AvifEncoderCreate();

        [DllImport("avif", EntryPoint = "avifEncoderWrite", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AvifEncoderWrite(IntPtr encoder, IntPtr image, ref AvifRwData output);

        [DllImport("avif", EntryPoint = "avifEncoderDestroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void AvifEncoderDestroy(IntPtr encoder);

        [DllImport("avif", EntryPoint = "avifRWDataFree", CallingConvention = CallingConvention.Cdecl)]
        public static extern void AvifRwDataFree(ref AvifRwData output);

        [DllImport("avif", EntryPoint = "avifResultToString", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr AvifResultToString(int result);

        /// <summary>
        /// Turns a libavif status code into text, falling back to the number when the native call
        /// returns a null pointer.
        /// </summary>
        public static string ResultToString(int result)
        {
            IntPtr text = AvifResultToString(result);
            return text == IntPtr.Zero ? result.ToString() : Marshal.PtrToStringAnsi(text) ?? result.ToString();
        }
    }

    /// <summary>
    /// Passed by reference to native code, so its field order and widths must match the library's
    /// RGB image struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AvifRgbImage
    {
        public uint Width;
        public uint Height;
        public uint Depth;
        public int Format;
        public int ChromaUpsampling;
        public int IgnoreAlpha;
        public int AlphaPremultiplied;
        public IntPtr Pixels;
        public uint RowBytes;
    }

    /// <summary>
    /// Filled by avifEncoderWrite with a native buffer pointer and byte count, which avifRWDataFree
    /// later releases.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AvifRwData
    {
        public IntPtr Data;
        public UIntPtr Size;
    }
}
