using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Kebab.Shared.Ipc;

/// <summary>
/// Frame ring shared by one writer (the browser broker) and any number of readers. It is a
/// memory map from <see cref="SharedMemoryMaps"/> (a file in the temp folder outside Windows).
/// <code>
/// [0..8)    int64 seq of the last published record (0 = none yet)
/// [8..64)   reserved
/// slot i at 64 + i * (16 + slotBytes), record seq s lives in slot (s - 1) % slotCount:
/// [0..8)    int64 seq of the record held (-1 while the writer fills it)
/// [8..12)   int32 record length
/// [16..)    record bytes
/// </code>
/// A reader copies a slot and then checks its seq again, so a record overwritten meanwhile is
/// skipped rather than returned torn.
/// </summary>
public sealed unsafe class SharedFrameRing : IDisposable
{
    private const int HeaderBytes = 64;
    private const int SlotHeaderBytes = 16;

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private readonly byte* _base;
    private readonly int _slotCount;
    private readonly int _slotBytes;
    private readonly string? _ownedName;
    private long _readSeq;
    private bool _disposed;

    private SharedFrameRing(string name, int slotCount, int slotBytes, bool owner)
    {
        if (slotCount < 1) throw new ArgumentOutOfRangeException(nameof(slotCount));
        if (slotBytes < 1) throw new ArgumentOutOfRangeException(nameof(slotBytes));
        _slotCount = slotCount;
        _slotBytes = slotBytes;
        var total = HeaderBytes + (long)slotCount * (SlotHeaderBytes + slotBytes);
        _map = SharedMemoryMaps.CreateOrOpen(name, total);
        _view = _map.CreateViewAccessor(0, total);
        byte* p = null;
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        _base = p + _view.PointerOffset;
        if (owner)
        {
            _ownedName = name;
            Volatile.Write(ref *(long*)_base, 0L);
            for (var i = 0; i < slotCount; i++)
                Volatile.Write(ref *(long*)SlotAt(i), 0L);
        }
    }

    /// <summary>Creates the ring (or takes over a stale one of the same name) and empties it.</summary>
    public static SharedFrameRing CreateProducer(string name, int slotCount, int slotBytes) =>
        new(name, slotCount, slotBytes, owner: true);

    /// <summary>Attaches to the ring; before the writer exists the ring simply reads empty.</summary>
    public static SharedFrameRing OpenConsumer(string name, int slotCount, int slotBytes) =>
        new(name, slotCount, slotBytes, owner: false);

    public int SlotBytes => _slotBytes;

    /// <summary>Publishes one record; false when it is larger than a slot.</summary>
    public bool TryWrite(ReadOnlySpan<byte> record)
    {
        if (_disposed || record.Length == 0 || record.Length > _slotBytes)
            return false;
        var seq = Volatile.Read(ref *(long*)_base) + 1;
        var slot = SlotFor(seq);
        Volatile.Write(ref *(long*)slot, -1L);
        Thread.MemoryBarrier();
        *(int*)(slot + 8) = record.Length;
        record.CopyTo(new Span<byte>(slot + SlotHeaderBytes, record.Length));
        Volatile.Write(ref *(long*)slot, seq);
        Volatile.Write(ref *(long*)_base, seq);
        return true;
    }

    public long CurrentWriterSeq() => _disposed ? 0 : Volatile.Read(ref *(long*)_base);

    /// <summary>Seq of the record the last successful read returned.</summary>
    public long LastReadSeq() => _readSeq;

    /// <summary>
    /// Copies the next unread record into <paramref name="buffer"/> and returns its length, or 0
    /// when there is none. A reader that fell a whole ring behind resumes at the oldest record
    /// still held.
    /// </summary>
    public int TryRead(byte[] buffer)
    {
        var writer = CurrentWriterSeq();
        // A smaller writer seq means the ring was created again: start over.
        if (writer < _readSeq) _readSeq = 0;
        for (var seq = Math.Max(_readSeq + 1, writer - _slotCount + 1); seq <= writer; seq++)
        {
            var n = ReadSlot(seq, buffer);
            if (n > 0)
            {
                _readSeq = seq;
                return n;
            }
        }
        return 0;
    }

    /// <summary>
    /// Copies the newest record after <paramref name="cursor"/>, skipping older ones, and moves
    /// the cursor to it. Returns 0 when nothing newer was published.
    /// </summary>
    public int TryReadLatest(byte[] buffer, ref long cursor)
    {
        var writer = CurrentWriterSeq();
        if (writer < cursor) cursor = 0;
        for (var seq = writer; seq > cursor && seq > writer - _slotCount; seq--)
        {
            var n = ReadSlot(seq, buffer);
            if (n > 0)
            {
                cursor = seq;
                _readSeq = seq;
                return n;
            }
        }
        return 0;
    }

    private int ReadSlot(long seq, byte[] buffer)
    {
        if (_disposed || seq <= 0) return 0;
        var slot = SlotFor(seq);
        if (Volatile.Read(ref *(long*)slot) != seq) return 0;
        var length = *(int*)(slot + 8);
        if (length <= 0 || length > _slotBytes || length > buffer.Length) return 0;
        new ReadOnlySpan<byte>(slot + SlotHeaderBytes, length).CopyTo(buffer);
        Thread.MemoryBarrier();
        return Volatile.Read(ref *(long*)slot) == seq ? length : 0;
    }

    private byte* SlotFor(long seq) => SlotAt((int)((seq - 1) % _slotCount));

    private byte* SlotAt(int index) => _base + HeaderBytes + (long)index * (SlotHeaderBytes + _slotBytes);

    public void Dispose()
    {
        var disposed = _disposed;
        SharedMemoryMaps.DisposeView(ref disposed, _view, _map);
        _disposed = true;
        // The writer's backing file outlives the map outside Windows; it goes with the writer.
        if (_ownedName != null && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            try { File.Delete(Path.Combine(Path.GetTempPath(), _ownedName)); } catch { }
    }
}
