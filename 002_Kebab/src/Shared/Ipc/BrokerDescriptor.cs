using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;

namespace Kebab.Shared.Ipc;

/// <summary>
/// Broker self-description for discovery.
/// Fixed 4 KiB MMF section named kebab-broker-pid&lt;pid&gt;-info: [0..4) magic,
/// [4..8) JSON byte length, [8..) UTF-8 JSON. The broker publishes its descriptor and
/// keeps the section mapped for its lifetime.
/// </summary>
internal static class BrokerDescriptor
{
    public const int SectionBytes = 4096;
    private const uint Magic = 0x4B52424B;
    private const int HeaderBytes = 8;

    private static MemoryMappedFile? _published;
    private static MemoryMappedViewAccessor? _publishedView;

    public static string SectionName(int pid) => $"kebab-broker-pid{pid}-info";

    public static void Publish(string json)
    {
        // Capacity is 4096 minus the 8-byte header, so at most 4088 UTF-8 bytes fit.
        var payload = Encoding.UTF8.GetBytes(json ?? "");
        if (payload.Length > SectionBytes - HeaderBytes)
            throw new ArgumentException($"broker descriptor is {payload.Length} bytes, section holds {SectionBytes - HeaderBytes}");
        try
        {
            // The view is opened once and kept for the process lifetime; later publishes overwrite
            // in place.
            if (_publishedView is null)
            {
                _published = SharedMemoryMaps.CreateOrOpen(SectionName(Environment.ProcessId), SectionBytes);
                _publishedView = _published.CreateViewAccessor(0, SectionBytes);
            }
            // Clearing the magic first makes concurrent readers reject the record while length and
            // payload change.
            _publishedView.Write(0, 0u);
            _publishedView.Write(4, payload.Length);
            _publishedView.WriteArray(HeaderBytes, payload, 0, payload.Length);
            _publishedView.Write(0, Magic); // magic last: readers treat it as the valid flag
            _publishedView.Flush();
        }
        catch (Exception ex)
        {
            // Publish failure is logged, not thrown, so the broker keeps running undiscoverable.
            Console.Error.WriteLine("[broker] descriptor publish failed: " + ex.Message);
        }
    }

    /// <summary>Reads a broker's descriptor JSON from its MMF section; null if the section is
    /// absent, not yet valid, or inconsistent. Works while the broker is alive.</summary>
    public static string? TryRead(int pid)
    {
        MemoryMappedFile? map = null;
        MemoryMappedViewAccessor? view = null;
        try
        {
            var name = SectionName(pid);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                map = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            else
            {
                var path = Path.Combine(Path.GetTempPath(), name);
                if (!File.Exists(path)) return null;
                // Opened read-only and without creating, so a reader never leaves an empty file
                // behind.
                map = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            }
            view = map.CreateViewAccessor(0, SectionBytes, MemoryMappedFileAccess.Read);
            if (view.ReadUInt32(0) != Magic) return null;
            var length = view.ReadInt32(4);
            // Rejects torn or garbage lengths before allocating; zero also means nothing was
            // published.
            if (length <= 0 || length > SectionBytes - HeaderBytes) return null;
            var payload = new byte[length];
            view.ReadArray(HeaderBytes, payload, 0, length);
            return Encoding.UTF8.GetString(payload);
        }
        catch { return null; }
        finally
        {
            try { view?.Dispose(); } catch { }
            try { map?.Dispose(); } catch { }
        }
    }

    public static void RemoveStale(int pid)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return; // kernel object dies with the handle
        // On non-Windows the backing temp file outlives the broker and must be deleted explicitly.
        try { File.Delete(Path.Combine(Path.GetTempPath(), SectionName(pid))); } catch { }
    }

    /// <summary>True for the broker executable by name (dotnet publish keeps the AssemblyName "kebab_broker").</summary>
    public static bool IsBrokerProcessName(string processName)
    {
        var name = Path.GetFileNameWithoutExtension(processName ?? "");
        return string.Equals(name, "kebab_broker", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("kebab_broker-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only processes whose name matches the broker are probed, and only those with a valid
    /// descriptor are returned.
    /// </summary>
    public static List<(int Pid, string Json)> EnumerateLive()
    {
        var found = new List<(int, string)>();
        System.Diagnostics.Process[] processes;
        try { processes = System.Diagnostics.Process.GetProcesses(); } catch { return found; }
        foreach (var process in processes)
        {
            int pid;
            try { if (!IsBrokerProcessName(process.ProcessName)) continue; pid = process.Id; }
            catch { continue; }
            finally { try { process.Dispose(); } catch { } }
            var json = TryRead(pid);
            if (!string.IsNullOrEmpty(json)) found.Add((pid, json!));
        }
        return found;
    }
}
