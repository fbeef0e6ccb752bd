/*
 * Finds, for one root folder, every sidecar link that points at a given file, caching one index
 * per root. Get enumerates all sidecars under the root on each call and builds a stamp from their
 * paths, sizes and write times; the cached index is reused only while that stamp is unchanged, and
 * otherwise every sidecar is reread and each link's target resolved to a full path. LookupReverse
 * and GetStats both read through Get, and DiscoverRoot picks the root to pass in.
 */
namespace Kebab.DalnoLor;

/// <summary>
/// Reverse links: which sidecars under a root point at a given file. The index of a root is built
/// from every sidecar under it and rebuilt when any sidecar is added, removed or changed.
/// </summary>
internal static class ChuaReverseIndex
{
    /// <summary>
    /// One link read from a sidecar, with the owner as source and the resolved full path of the
    /// link's file as target.
    /// </summary>
    internal sealed class ReverseLink
    {
        public string SourcePath = "";
        public string TargetPath = "";
        /// <summary>
        /// Position of the link within the sidecar's links array, counting entries that were
        /// skipped.
        /// </summary>
        public int LinkIndex;
        public string LinkedWords = "";
        public string Reason = "";
        public int TargetLineSt;
        public int TargetLineEnd;
    }

    internal sealed class Stats
    {
        public int SidecarCount;
        public int LinkCount;
        public string BuiltAtUtc = "";
    }

    private sealed class RootIndex
    {
        /// <summary>
        /// Every sidecar's path, length and write ticks joined together; any added, removed or
        /// changed sidecar alters it.
        /// </summary>
        public string Stamp = "";
        public int SidecarCount;
        public List<ReverseLink> Links = new();
        public DateTime BuiltAtUtc;
    }

    private static readonly object Sync = new();
    /// <summary>
    /// Cached indexes keyed by full root path, case-insensitively; every access goes under Sync.
    /// </summary>
    private static readonly Dictionary<string, RootIndex> Roots = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The nearest folder above the file that holds a ".git" entry; without one, the file's own
    /// folder. Null when that folder does not exist.
    /// </summary>
    public static string? DiscoverRoot(string ownerAbs)
    {
        string? start;
        // A path that GetFullPath rejects yields null instead of throwing.
        try { start = Path.GetDirectoryName(Path.GetFullPath(ownerAbs)); } catch { return null; }
        if (string.IsNullOrEmpty(start) || !Directory.Exists(start)) return null;
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
        {
            var git = Path.Combine(dir.FullName, ".git");
            // A ".git" entry counts whether it is a folder or a file.
            if (Directory.Exists(git) || File.Exists(git)) return dir.FullName;
        }
        // No ".git" anywhere above, so the file's own folder serves as the root.
        return start;
    }

    /// <summary>Links whose target is ownerAbs; with a line, only those whose target range holds it.</summary>
    public static List<ReverseLink> LookupReverse(string root, string ownerAbs, int? lineFilter)
    {
        var target = Path.GetFullPath(ownerAbs);
        return Get(root).Links
            .Where(l => string.Equals(l.TargetPath, target, StringComparison.OrdinalIgnoreCase))
            .Where(l => !lineFilter.HasValue || (lineFilter.Value >= l.TargetLineSt && lineFilter.Value <= l.TargetLineEnd))
            .ToList();
    }

    public static Stats GetStats(string root)
    {
        var index = Get(root);
        return new Stats { SidecarCount = index.SidecarCount, LinkCount = index.Links.Count, BuiltAtUtc = index.BuiltAtUtc.ToString("O") };
    }

    private static RootIndex Get(string root)
    {
        var full = Path.GetFullPath(root);
        // Enumeration and stamping run outside the lock on every call, so even a cache hit walks
        // the whole tree.
        var sidecars = Directory.Exists(full) ? ChuaSidecarPaths.EnumerateChuaFiles(full).ToList() : new List<string>();
        var stamp = string.Join("\n", sidecars.Select(s =>
        {
            var info = new FileInfo(s);
            return info.Exists ? $"{s}|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : s;
        }));
        lock (Sync)
        {
            if (Roots.TryGetValue(full, out var cached) && cached.Stamp == stamp)
                return cached;
        }

        var index = new RootIndex { Stamp = stamp, SidecarCount = sidecars.Count, BuiltAtUtc = DateTime.UtcNow };
        foreach (var sidecar in sidecars)
        {
            var owner = ChuaSidecarPaths.OwnerPathFromSidecar(sidecar);
            var ownerDir = Path.GetDirectoryName(owner) ?? "";
            foreach (var record in ReadLinks(sidecar))
            {
                if (string.IsNullOrWhiteSpace(record.File)) continue;
                string targetPath;
                // A relative link file resolves against the owner's folder, not the sidecar's or
                // the process's; paths that cannot be resolved are skipped.
                try { targetPath = Path.GetFullPath(Path.IsPathRooted(record.File) ? record.File : Path.Combine(ownerDir, record.File)); }
                catch { continue; }
                index.Links.Add(new ReverseLink
                {
                    SourcePath = owner,
                    TargetPath = targetPath,
                    LinkIndex = record.LinkIdx,
                    LinkedWords = record.LinkedWords,
                    Reason = record.Reason,
                    TargetLineSt = record.TargetLineStart,
                    TargetLineEnd = record.TargetLineEnd
                });
            }
        }
        lock (Sync)
            Roots[full] = index;
        return index;
    }

    private static List<ChuaLinkRecord> ReadLinks(string sidecar)
    {
        var records = new List<ChuaLinkRecord>();
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(sidecar));
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("links", out var links)
                || links.ValueKind != System.Text.Json.JsonValueKind.Array)
                return records;
            var i = 0;
            foreach (var link in links.EnumerateArray())
            {
                if (link.ValueKind == System.Text.Json.JsonValueKind.Object)
                    records.Add(ChuaLinkRecord.FromJsonLink(link, i));
                i++;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
        }
        return records;
    }
}
