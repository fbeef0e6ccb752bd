using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Kebab.Shared.Ipc;

/// <summary>
/// Byte stream between two processes: one writer, one reader (SPSC). It is a memory map from
/// <see cref="SharedMemoryMaps"/> (a file in the temp folder outside Windows).
/// <code>
/// [0..4)    magic "KRB1"
/// [4..8)    int32 capacity
/// [8..16)   int64 bytes written so far (moved by the writer only)
/// [16..24)  int64 bytes read so far (moved by the reader only)
/// [24..28)  int32 overflow flag: the writer dropped bytes because the ring was full
/// [64..)    capacity bytes of data, position = count % capacity
/// </code>
/// A write that does not fit is dropped whole and raises the overflow flag; the writer never
/// waits for the reader.
/// </summary>
public sealed unsafe class SharedRingBuffer : IDisposable
{
    private const int HeaderBytes = 64;
    private const int Magic = 0x3142524B; // "KRB1"

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private readonly byte* _base;
    private readonly int _capacity;
    private readonly string? _ownedName;
    private readonly object _writeLock = new();
    private bool _disposed;

    private SharedRingBuffer(string name, int capacity, bool owner)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        var total = HeaderBytes + (long)capacity;
        _map = owner ? SharedMemoryMaps.CreateOrOpen(name, total) : OpenExisting(name, total);
        _view = _map.CreateViewAccessor(0, total);
        byte* p = null;
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        _base = p + _view.PointerOffset;
        if (owner)
        {
            _ownedName = name;
            Volatile.Write(ref *(long*)(_base + 8), 0L);
            Volatile.Write(ref *(long*)(_base + 16), 0L);
            Volatile.Write(ref *(int*)(_base + 24), 0);
            *(int*)(_base + 4) = capacity;
            Volatile.Write(ref *(int*)_base, Magic);
        }
        else if (Volatile.Read(ref *(int*)_base) != Magic || *(int*)(_base + 4) != capacity)
        {
            var disposed = false;
            SharedMemoryMaps.DisposeView(ref disposed, _view, _map);
            throw new InvalidDataException($"ring {name} is not a {capacity}-byte ring");
        }
    }

    /// <summary>Creates the ring (or takes over a stale one of the same name) and empties it.
    /// The creator may be either end; its backing file goes when it is disposed.</summary>
    public static SharedRingBuffer Create(string name, int capacity) => new(name, capacity, owner: true);

    /// <summary>Attaches the reading end to a ring its creator made; throws when there is none.</summary>
    public static SharedRingBuffer OpenConsumer(string name, int capacity) => new(name, capacity, owner: false);

    /// <summary>Attaches the writing end to a ring its creator made; throws when there is none.</summary>
    public static SharedRingBuffer OpenProducer(string name, int capacity) => new(name, capacity, owner: false);

    private static MemoryMappedFile OpenExisting(string name, long total)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite);
        var path = Path.Combine(Path.GetTempPath(), name);
        if (!File.Exists(path)) throw new FileNotFoundException("no ring " + name, path);
        return MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, total);
    }

    public int Capacity => _capacity;

    public bool Overflowed => !_disposed && Volatile.Read(ref *(int*)(_base + 24)) != 0;

    public void ClearOverflowFlag()
    {
        if (!_disposed) Volatile.Write(ref *(int*)(_base + 24), 0);
    }

    /// <summary>Appends all of <paramref name="data"/>, or nothing (and raises the overflow flag)
    /// when the unread bytes leave too little room.</summary>
    public bool TryWrite(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0) return true;
        lock (_writeLock)
        {
            if (_disposed) return false;
            var written = Volatile.Read(ref *(long*)(_base + 8));
            var read = Volatile.Read(ref *(long*)(_base + 16));
            if (data.Length > _capacity - (written - read))
            {
                Volatile.Write(ref *(int*)(_base + 24), 1);
                return false;
            }
            var at = (int)(written % _capacity);
            var first = Math.Min(data.Length, _capacity - at);
            data[..first].CopyTo(new Span<byte>(_base + HeaderBytes + at, first));
            data[first..].CopyTo(new Span<byte>(_base + HeaderBytes, data.Length - first));
            Thread.MemoryBarrier();
            Volatile.Write(ref *(long*)(_base + 8), written + data.Length);
            return true;
        }
    }

    /// <summary>Copies up to <c>buffer.Length</c> unread bytes into <paramref name="buffer"/>;
    /// 0 when there are none.</summary>
    public int TryRead(byte[] buffer)
    {
        if (_disposed || buffer.Length == 0) return 0;
        var written = Volatile.Read(ref *(long*)(_base + 8));
        var read = Volatile.Read(ref *(long*)(_base + 16));
        // Fewer bytes written than read means the creator emptied the ring again.
        if (written < read) Volatile.Write(ref *(long*)(_base + 16), read = written);
        var n = (int)Math.Min(written - read, buffer.Length);
        if (n <= 0) return 0;
        Thread.MemoryBarrier();
        var at = (int)(read % _capacity);
        var first = Math.Min(n, _capacity - at);
        new ReadOnlySpan<byte>(_base + HeaderBytes + at, first).CopyTo(buffer);
        new ReadOnlySpan<byte>(_base + HeaderBytes, n - first).CopyTo(buffer.AsSpan(first));
        Volatile.Write(ref *(long*)(_base + 16), read + n);
        return n;
    }

    public void Dispose()
    {
        lock (_writeLock)
        {
            var disposed = _disposed;
            SharedMemoryMaps.DisposeView(ref disposed, _view, _map);
            _disposed = true;
        }
        // The creator's backing file outlives the map outside Windows; it goes with the creator.
        if (_ownedName != null && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            try { File.Delete(Path.Combine(Path.GetTempPath(), _ownedName)); } catch { }
    }
}
