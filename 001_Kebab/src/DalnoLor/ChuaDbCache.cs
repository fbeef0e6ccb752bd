/*
 * Caches lists of ChuaLinkRecord per sidecar file in memory and persists them all in one binary
 * file named .chuadb under the current directory. The first call into the cache loads only the
 * index of that file, keeping each entry's payload offset. TryRead then decompresses and
 * CRC-checks a payload only when its sidecar's size and mtime still match. Write and Invalidate
 * change the in-memory map, count pending changes and restart a 5-second debounce timer. That
 * timer, FlushNow and process exit each rewrite the whole file through a temporary file, and
 * shared state is touched only under the one _sync lock.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Kebab.DalnoLor
{
    internal static class ChuaDbCache
    {
        /// <summary>
        /// Eight ASCII bytes at the start of the file; with the two int32 version numbers after
        /// them they form the 16-byte header the loader checks.
        /// </summary>
        private const string Magic = ".CHUADB2";
        /// <summary>
        /// Only the major number is compared on load, and a different major makes the loader ignore
        /// the whole file; the minor is written but not checked.
        /// </summary>
        private const int FormatMajor = 0;
        private const int FormatMinor = 2;
        /// <summary>
        /// Caps both the size of a rewritten file and any single payload length accepted on load:
        /// 200 * 1024 * 1024 = 209,715,200 bytes.
        /// </summary>
        private const long MaxFileBytes = 200L * 1024 * 1024;
        /// <summary>
        /// How long the debounce timer waits after the most recent Write or Invalidate before
        /// flushing.
        /// </summary>
        private const int DebounceMs = 5000;

        private static readonly object _sync = new();
        /// <summary>
        /// Keyed by NormKey output; the comparer also ignores case, in line with the lowercasing
        /// NormKey does.
        /// </summary>
        private static readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
        private static string _filePath = "";
        private static long _persistedFileBytes = 0;
        private static DateTime _lastFlushUtc = DateTime.MinValue;
        /// <summary>
        /// Pending changes since the last successful flush; a nonzero value is what makes
        /// FlushImpl_NoLock rewrite a file that already exists.
        /// </summary>
        private static int _dirtyCount = 0;
        private static Timer? _debounceTimer;
        /// <summary>
        /// Set before the file is read, so a load that fails or finds a bad header is not tried
        /// again in this process.
        /// </summary>
        private static bool _loaded = false;
        private static bool _processExitHooked = false;
        private static readonly uint[] _crcTable = BuildCrcTable();

        /// <summary>
        /// One sidecar's cache slot: either Records holds the parsed list (after Write or a first
        /// TryRead), or it is null and the Payload fields locate the compressed bytes inside the
        /// cache file.
        /// </summary>
        public sealed class Entry
        {
            public string SidecarPath = "";
            public long Size;
            public DateTime MtimeUtc;
            public byte[] Sha256 = Array.Empty<byte>();
            public List<ChuaLinkRecord>? Records;
            /// <summary>
            /// Byte position in the cache file where the payload starts; reassigned on every flush
            /// because the rewrite moves payloads.
            /// </summary>
            public long PayloadOffset;
            public int PayloadLen;
            public int PayloadOrigLen;
            /// <summary>
            /// CRC-32 of the compressed payload bytes, not of the decompressed data.
            /// </summary>
            public uint PayloadCrc;
            public bool Dirty;
        }

        /// <summary>
        /// Returns a copy of the cached records only if an entry exists and its Size and MtimeUtc
        /// equal the caller's values exactly; any mismatch is a miss. The first hit on a loaded
        /// entry decompresses the payload and keeps the result in Records, so later hits skip the
        /// disk.
        /// </summary>
        public static List<ChuaLinkRecord>? TryRead(string sidecarAbsPath, long expectedSize, DateTime expectedMtimeUtc)
        {
            if (string.IsNullOrEmpty(sidecarAbsPath)) return null;
            var key = NormKey(sidecarAbsPath);
            lock (_sync)
            {
                EnsureLoaded_NoLock();
                if (!_entries.TryGetValue(key, out var entry)) return null;
                if (entry.Size != expectedSize || entry.MtimeUtc != expectedMtimeUtc) return null;
                // The copy keeps callers from adding or removing items in the cached list; the
                // record objects themselves are shared.
                if (entry.Records != null) return CopyRecords(entry.Records);
                try
                {
                    var recs = DecompressPayload(_filePath, entry);
                    entry.Records = recs;
                    return CopyRecords(recs);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[ChuaDbCache] decompress failed for {sidecarAbsPath}: {ex.Message}");
                    // The broken entry is dropped from the map so later reads miss at once instead
                    // of failing the decode again.
                    _entries.Remove(key);
                    return null;
                }
            }
        }

        /// <summary>
        /// The SHA-256 of the sidecar's current bytes is computed before taking the lock, so this
        /// file read does not hold up other callers; if the file can't be opened, 32 zero bytes are
        /// stored instead.
        /// </summary>
        public static void Write(string sidecarAbsPath, long size, DateTime mtimeUtc, IReadOnlyList<ChuaLinkRecord> records)
        {
            if (string.IsNullOrEmpty(sidecarAbsPath) || records == null) return;
            var key = NormKey(sidecarAbsPath);
            byte[] hash;
            try
            {
                using var fs = new FileStream(sidecarAbsPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                hash = SHA256.HashData(fs);
            }
            catch
            {
                hash = new byte[32];
            }
            lock (_sync)
            {
                EnsureLoaded_NoLock();
                if (!_entries.TryGetValue(key, out var entry))
                {
                    entry = new Entry { SidecarPath = sidecarAbsPath };
                    _entries[key] = entry;
                }
                entry.Size = size;
                entry.MtimeUtc = mtimeUtc;
                entry.Sha256 = hash;
                // ToList takes a private list, so later changes to the caller's list don't reach
                // the cache.
                entry.Records = records.ToList();
                // Zeroing the payload fields marks the bytes in the cache file as stale; the flush
                // recompresses from Records because Records is non-null.
                entry.PayloadOffset = 0;
                entry.PayloadLen = 0;
                entry.PayloadOrigLen = 0;
                entry.PayloadCrc = 0;
                // _dirtyCount is incremented only on the clean-to-dirty transition, so it counts
                // each dirty entry once.
                if (!entry.Dirty)
                {
                    entry.Dirty = true;
                    _dirtyCount++;
                }
                ScheduleFlush_NoLock();
            }
        }

        /// <summary>
        /// Forgets a sidecar's entry; the cache file still holds it until the next flush rewrites
        /// the file without it. Unknown paths are ignored and schedule nothing.
        /// </summary>
        public static void Invalidate(string sidecarAbsPath)
        {
            if (string.IsNullOrEmpty(sidecarAbsPath)) return;
            var key = NormKey(sidecarAbsPath);
            lock (_sync)
            {
                EnsureLoaded_NoLock();
                if (_entries.TryGetValue(key, out var entry))
                {
                    _entries.Remove(key);
                    // A removal must still reach the file, so it stays counted as a pending change.
                    if (!entry.Dirty) _dirtyCount++;
                    ScheduleFlush_NoLock();
                }
            }
        }

        /// <summary>
        /// Values copied out under the lock for reporting; they do not change afterwards.
        /// </summary>
        public sealed class StatsSnapshot
        {
            public string Path { get; init; }
            public bool Exists { get; init; }
            public long SizeBytes { get; init; }
            public int EntryCount { get; init; }
            public int DirtyCount { get; init; }
            public string LastFlushUtc { get; init; }
        }

        public static StatsSnapshot Stats
        {
            get
            {
                lock (_sync)
                {
                    EnsureLoaded_NoLock();
                    // Exists and SizeBytes describe the file on disk now, which can lag behind the
                    // in-memory entries until a flush.
                    var exists = !string.IsNullOrEmpty(_filePath) && File.Exists(_filePath);
                    long size = 0;
                    if (exists)
                    {
                        try { size = new FileInfo(_filePath).Length; } catch { size = 0; }
                    }
                    // LastFlushUtc stays empty until a flush succeeds in this process; after that
                    // it uses the round-trip "O" format.
                    return new StatsSnapshot
                    {
                        Path = _filePath,
                        Exists = exists,
                        SizeBytes = size,
                        EntryCount = _entries.Count,
                        DirtyCount = _dirtyCount,
                        LastFlushUtc = _lastFlushUtc == default ? "" : _lastFlushUtc.ToString("O"),
                    };
                }
            }
        }

        /// <summary>
        /// Also called by the debounce timer and the process-exit hook; it writes nothing when no
        /// change is pending and the file already exists.
        /// </summary>
        public static void FlushNow()
        {
            lock (_sync)
            {
                EnsureLoaded_NoLock();
                FlushImpl_NoLock();
            }
        }

        /// <summary>
        /// Fixes the cache path from the current directory at the first call and hooks process
        /// exit. Each stored record is pathLen, UTF-8 path, size, mtime ticks, SHA-256, origLen,
        /// payLen, CRC and payload; only the fixed fields are kept and payloads are skipped by
        /// seeking.
        /// </summary>
        private static void EnsureLoaded_NoLock()
        {
            if (_loaded) return;
            _filePath = Path.Combine(Environment.CurrentDirectory, ".chuadb");
            HookProcessExit_NoLock();
            _loaded = true;
            if (!File.Exists(_filePath)) return;
            try
            {
                using var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                _persistedFileBytes = fs.Length;
                // A file shorter than the 16-byte header holds nothing readable and is treated as
                // empty.
                if (fs.Length < 16) return;
                Span<byte> hdr = stackalloc byte[16];
                ReadExact(fs, hdr);
                var magic = System.Text.Encoding.ASCII.GetString(hdr[..8]);
                if (magic != Magic)
                {
                    Console.Error.WriteLine($"[ChuaDbCache] {_filePath} magic mismatch; treating as empty");
                    return;
                }
                var major = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(hdr.Slice(8, 4));
                var minor = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(hdr.Slice(12, 4));
                if (major != FormatMajor)
                {
                    Console.Error.WriteLine($"[ChuaDbCache] {_filePath} format {major}.{minor} != {FormatMajor}.{FormatMinor}; treating as empty");
                    return;
                }
                using var br = new BinaryReader(fs, System.Text.Encoding.UTF8, leaveOpen: true);
                // Signs of a truncated or corrupt record stop the scan but keep the entries
                // already read; a thrown exception instead clears them all.
                while (fs.Position < fs.Length)
                {
                    int pathLen = br.ReadInt32();
                    // A zero length is the terminator the flush writes after the last entry.
                    if (pathLen <= 0) break;
                    if (pathLen > 32 * 1024) { Console.Error.WriteLine("[ChuaDbCache] absurd pathLen, halting scan"); break; }
                    var pathBytes = br.ReadBytes(pathLen);
                    if (pathBytes.Length != pathLen) break;
                    var sidecarPath = System.Text.Encoding.UTF8.GetString(pathBytes);
                    long size = br.ReadInt64();
                    long mtimeTicks = br.ReadInt64();
                    var sha = br.ReadBytes(32);
                    if (sha.Length != 32) break;
                    int origLen = br.ReadInt32();
                    int payLen = br.ReadInt32();
                    uint crc = br.ReadUInt32();
                    long payloadOff = fs.Position;
                    // The payload must lie wholly inside the file; e.g. payloadOff 500 with payLen
                    // 1000 needs a file of at least 1500 bytes.
                    if (payLen < 0 || payLen > MaxFileBytes || payloadOff + payLen > fs.Length) break;
                    fs.Position += payLen;
                    var entry = new Entry
                    {
                        SidecarPath = sidecarPath,
                        Size = size,
                        MtimeUtc = new DateTime(mtimeTicks, DateTimeKind.Utc),
                        Sha256 = sha,
                        PayloadOffset = payloadOff,
                        PayloadLen = payLen,
                        PayloadOrigLen = origLen,
                        PayloadCrc = crc,
                        Records = null,
                        Dirty = false,
                    };
                    // A later record with the same normalized key overwrites an earlier one.
                    _entries[NormKey(sidecarPath)] = entry;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[ChuaDbCache] load failed: {ex.Message}");
                _entries.Clear();
            }
        }

        /// <summary>
        /// Reads one entry's compressed bytes, checks their CRC-32 before decompressing, gunzips
        /// them and parses the layout CompressRecords writes: an int32 count, then per record nine
        /// int32s and four length-prefixed strings. Any mismatch throws, which TryRead turns into a
        /// miss.
        /// </summary>
        private static List<ChuaLinkRecord> DecompressPayload(string filePath, Entry entry)
        {
            byte[] payload;
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                fs.Position = entry.PayloadOffset;
                payload = new byte[entry.PayloadLen];
                ReadExact(fs, payload);
            }
            var actualCrc = ComputeCrc32(payload);
            if (actualCrc != entry.PayloadCrc)
                throw new InvalidDataException($"payload crc mismatch (expected 0x{entry.PayloadCrc:x8}, got 0x{actualCrc:x8})");
            using var sourceMs = new MemoryStream(payload);
            using var gz = new GZipStream(sourceMs, CompressionMode.Decompress);
            // PayloadOrigLen only presizes the buffer; the real length comes from the gzip stream.
            using var destMs = new MemoryStream(entry.PayloadOrigLen);
            gz.CopyTo(destMs);
            destMs.Position = 0;
            using var br = new BinaryReader(destMs, System.Text.Encoding.UTF8, leaveOpen: false);
            int linkCount = br.ReadInt32();
            // An out-of-range count is rejected before it is used to presize the list.
            if (linkCount < 0 || linkCount > 100000000) throw new InvalidDataException("absurd linkCount");
            var records = new List<ChuaLinkRecord>(linkCount);
            for (var i = 0; i < linkCount; i++)
            {
                var rec = new ChuaLinkRecord();
                rec.LinkIdx = br.ReadInt32();
                rec.OwnerLineStart = br.ReadInt32();
                rec.OwnerLineEnd = br.ReadInt32();
                rec.OwnerColStart = br.ReadInt32();
                rec.OwnerColEnd = br.ReadInt32();
                rec.TargetLineStart = br.ReadInt32();
                rec.TargetLineEnd = br.ReadInt32();
                rec.TargetColStart = br.ReadInt32();
                rec.TargetColEnd = br.ReadInt32();
                rec.File = ReadString(br);
                rec.LinkedWords = ReadString(br);
                rec.Context = ReadString(br);
                rec.Reason = ReadString(br);
                records.Add(rec);
            }
            return records;
        }

        /// <summary>
        /// Writes fields in the exact order DecompressPayload reads them. The BinaryWriter is
        /// disposed before ms.Length is taken so all writes are counted, and the GZipStream is
        /// disposed before ToArray so its final block is in outMs.
        /// </summary>
        private static byte[] CompressRecords(IReadOnlyList<ChuaLinkRecord> records, out int origLen)
        {
            using var ms = new MemoryStream();
            using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                bw.Write(records.Count);
                foreach (var r in records)
                {
                    bw.Write(r.LinkIdx);
                    bw.Write(r.OwnerLineStart);
                    bw.Write(r.OwnerLineEnd);
                    bw.Write(r.OwnerColStart);
                    bw.Write(r.OwnerColEnd);
                    bw.Write(r.TargetLineStart);
                    bw.Write(r.TargetLineEnd);
                    bw.Write(r.TargetColStart);
                    bw.Write(r.TargetColEnd);
                    WriteString(bw, r.File);
                    WriteString(bw, r.LinkedWords);
                    WriteString(bw, r.Context);
                    WriteString(bw, r.Reason);
                }
            }
            origLen = (int)ms.Length;
            ms.Position = 0;
            using var outMs = new MemoryStream();
            using (var gz = new GZipStream(outMs, CompressionLevel.Optimal, leaveOpen: true))
            {
                ms.CopyTo(gz);
            }
            return outMs.ToArray();
        }

        /// <summary>
        /// Entries with Records are recompressed; entries still only on disk have their bytes
        /// copied from the current file, which has to happen before the temp file replaces it. An
        /// entry with neither is left out. With nothing pending but no file, a header-only file is
        /// written.
        /// </summary>
        private static void FlushImpl_NoLock()
        {
            if (string.IsNullOrEmpty(_filePath)) return;
            if (_dirtyCount == 0 && File.Exists(_filePath)) return;
            var entries = new List<(Entry entry, byte[] payload)>(_entries.Count);
            long totalSize = 16; // header
            foreach (var kv in _entries)
            {
                var entry = kv.Value;
                byte[] payload;
                if (entry.Records != null)
                {
                    var origLen = 0;
                    payload = CompressRecords(entry.Records, out origLen);
                    entry.PayloadOrigLen = origLen;
                    entry.PayloadLen = payload.Length;
                    entry.PayloadCrc = ComputeCrc32(payload);
                }
                else
                {
                    if (entry.PayloadLen <= 0 || !File.Exists(_filePath)) continue;
                    payload = new byte[entry.PayloadLen];
                    using var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    fs.Position = entry.PayloadOffset;
                    ReadExact(fs, payload);
                }
                entries.Add((entry, payload));
                var pathBytes = System.Text.Encoding.UTF8.GetByteCount(entry.SidecarPath);
                // Each entry adds 64 fixed bytes plus path and payload; e.g. a 40-byte path with a
                // 1000-byte payload adds 4+40+8+8+32+4+4+4+1000 = 1104.
                totalSize += 4 /*pathLen*/ + pathBytes + 8 /*size*/ + 8 /*mtimeTicks*/ + 32 /*sha*/ + 4 /*origLen*/ + 4 /*payLen*/ + 4 /*crc*/ + payload.Length;
            }
            // Over the cap nothing is written and the dirty state is kept, so a later flush can
            // try again.
            if (totalSize > MaxFileBytes)
            {
                Console.Error.WriteLine($"[ChuaDbCache] cache size {totalSize} exceeds cap {MaxFileBytes}; skipping flush");
                return;
            }
            // Writing to a temp file and then replacing leaves the old file whole if writing fails
            // part way.
            var tmp = _filePath + ".tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var bw = new BinaryWriter(fs, System.Text.Encoding.UTF8, leaveOpen: false))
                {
                    bw.Write(System.Text.Encoding.ASCII.GetBytes(Magic));
                    bw.Write(FormatMajor);
                    bw.Write(FormatMinor);
                    foreach (var (entry, payload) in entries)
                    {
                        var pathBytes = System.Text.Encoding.UTF8.GetBytes(entry.SidecarPath);
                        bw.Write(pathBytes.Length);
                        bw.Write(pathBytes);
                        bw.Write(entry.Size);
                        bw.Write(entry.MtimeUtc.Ticks);
                        // A missing or wrong-length hash is written as 32 zero bytes so every
                        // record keeps the fixed layout the loader expects.
                        if (entry.Sha256 == null || entry.Sha256.Length != 32) bw.Write(new byte[32]); else bw.Write(entry.Sha256);
                        bw.Write(entry.PayloadOrigLen);
                        bw.Write(entry.PayloadLen);
                        bw.Write(entry.PayloadCrc);
                        // The position after the fixed fields is where this payload begins in the
                        // new file; saving it lets later lazy reads seek there.
                        var headerEnd = fs.Position;
                        bw.Write(payload);
                        entry.PayloadOffset = headerEnd;
                    }
                    // Zero pathLen terminator that stops the loader's scan.
                    bw.Write(0);
                    bw.Flush();
                    // Pushes the bytes to disk before the temp file takes the real file's place.
                    fs.Flush(flushToDisk: true);
                }
                // If the move fails, copies over the target instead and then removes the temp
                // file.
                try { File.Move(tmp, _filePath, overwrite: true); }
                catch { File.Copy(tmp, _filePath, overwrite: true); try { File.Delete(tmp); } catch { } }
                try { _persistedFileBytes = new FileInfo(_filePath).Length; } catch { _persistedFileBytes = 0; }
                // Only entries actually written are marked clean.
                foreach (var (entry, _) in entries)
                {
                    entry.Dirty = false;
                }
                _dirtyCount = 0;
                _lastFlushUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[ChuaDbCache] flush failed: {ex.Message}");
                // On failure the temp file is removed and the dirty flags and count are not
                // cleared.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// One shared one-shot timer; each call restarts it at DebounceMs, so a burst of changes
        /// flushes once, 5 seconds after the last. The callback runs on a pool thread, takes the
        /// lock through FlushNow and swallows errors.
        /// </summary>
        private static void ScheduleFlush_NoLock()
        {
            if (_debounceTimer == null)
            {
                _debounceTimer = new Timer(_ => { try { FlushNow(); } catch { } }, null, Timeout.Infinite, Timeout.Infinite);
            }
            _debounceTimer.Change(DebounceMs, Timeout.Infinite);
        }

        /// <summary>
        /// Hooked at most once, so pending changes are written when the process exits normally.
        /// </summary>
        private static void HookProcessExit_NoLock()
        {
            if (_processExitHooked) return;
            _processExitHooked = true;
            AppDomain.CurrentDomain.ProcessExit += (_, __) => { try { FlushNow(); } catch { } };
        }

        private static List<ChuaLinkRecord> CopyRecords(List<ChuaLinkRecord> src)
        {
            return new List<ChuaLinkRecord>(src);
        }

        /// <summary>
        /// Makes keys for the same file match across spellings: absolute path, forward slashes as
        /// backslashes, lowercase; e.g. "C:/w/A.txt" on Windows becomes "c:\w\a.txt". If
        /// GetFullPath throws, the raw string is treated the same way, with null giving an empty
        /// key.
        /// </summary>
        private static string NormKey(string p)
        {
            try { return Path.GetFullPath(p).Replace('/', '\\').ToLowerInvariant(); }
            catch { return (p ?? "").Replace('/', '\\').ToLowerInvariant(); }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full
        /// and throws EndOfStreamException if the stream ends first.
        /// </summary>
        private static void ReadExact(Stream s, Span<byte> buf)
        {
            int total = 0;
            while (total < buf.Length)
            {
                var r = s.Read(buf[total..]);
                if (r <= 0) throw new EndOfStreamException();
                total += r;
            }
        }

        /// <summary>
        /// Same loop for array buffers.
        /// </summary>
        private static void ReadExact(Stream s, byte[] buf)
        {
            int total = 0;
            while (total < buf.Length)
            {
                var r = s.Read(buf, total, buf.Length - total);
                if (r <= 0) throw new EndOfStreamException();
                total += r;
            }
        }

        /// <summary>
        /// Strings are an int32 byte length followed by UTF-8 bytes; a zero or negative length
        /// reads as empty.
        /// </summary>
        private static string ReadString(BinaryReader br)
        {
            int len = br.ReadInt32();
            if (len <= 0) return "";
            var bytes = br.ReadBytes(len);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Null and empty both write length 0, so a null field reads back as an empty string.
        /// </summary>
        private static void WriteString(BinaryWriter bw, string? s)
        {
            var bytes = string.IsNullOrEmpty(s) ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(s);
            bw.Write(bytes.Length);
            if (bytes.Length > 0) bw.Write(bytes);
        }

        /// <summary>
        /// Builds the 256-entry table for the reflected CRC-32 used by gzip and zip, passing each
        /// byte value through eight shift rounds.
        /// </summary>
        private static uint[] BuildCrcTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; ++i)
            {
                var c = i;
                for (var k = 0; k < 8; ++k) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        /// <summary>
        /// Handles one byte per table lookup, starting from all ones and inverting at the end; the
        /// ASCII bytes of "123456789" give 0xCBF43926.
        /// </summary>
        private static uint ComputeCrc32(byte[] data)
        {
            var c = uint.MaxValue;
            for (var i = 0; i < data.Length; ++i)
            {
                c = _crcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            }
            return c ^ uint.MaxValue;
        }
    }
}
