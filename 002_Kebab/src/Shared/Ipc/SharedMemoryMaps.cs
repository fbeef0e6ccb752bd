using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Kebab.Shared.Ipc;

internal static class SharedMemoryMaps
{
    /// <summary>Creates (or opens, if it already exists) a shared memory map backed by
    /// either a kernel object (Windows) or a file in the temp directory (non-Windows).</summary>
    public static MemoryMappedFile CreateOrOpen(string name, long sectionBytes) =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? MemoryMappedFile.CreateOrOpen(name, sectionBytes, MemoryMappedFileAccess.ReadWrite)
            : MemoryMappedFile.CreateFromFile(
                Path.Combine(Path.GetTempPath(), name), FileMode.OpenOrCreate, null, sectionBytes);

    /// <summary>
    /// Idempotent: the flag is set before releasing, so a second call does nothing even if a
    /// release step threw.
    /// </summary>
    public static void DisposeView(ref bool disposed, MemoryMappedViewAccessor accessor, MemoryMappedFile mmf)
    {
        if (disposed) return;
        disposed = true;
        // Balances a pointer acquired on this view elsewhere; errors are swallowed so the accessor
        // and map still get disposed.
        try { accessor.SafeMemoryMappedViewHandle.ReleasePointer(); } catch { }
        try { accessor.Dispose(); } catch { }
        try { mmf.Dispose(); } catch { }
    }
}
