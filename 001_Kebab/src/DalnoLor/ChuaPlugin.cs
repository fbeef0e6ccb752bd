using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Kebab.DalnoLor;

// ============================================================================
// chua_plugin.cs — Embedded Chúa Agent Plugin
//
// Serves the /api/chua/* routes: owner file text and metadata, the
// .<basename>.chua sidecar, line-indexed file windows and edits, AI
// look/select/edit, relation/route/context windows, anchors, lookup, walk
// and cache stats.
// ============================================================================

internal static class ChuaPlugin
{
    /// <summary>
    /// Upper bound for PATCH owner text, measured as the UTF-8 byte count of the submitted string
    /// rather than the request body length.
    /// </summary>
    private const long MaxOwnerBytes   = 5L * 1024 * 1024;   // 5 MB
    /// <summary>
    /// GET /api/chua/owner returns the owner text inline only up to this size; larger owners are
    /// only line-counted by streaming and flagged ownerTooLarge.
    /// </summary>
    private const long OwnerInlineMaxBytes = 1L * 1024 * 1024;
    /// <summary>
    /// Shared by the sidecar PUT body check and the GET owner inline-sidecar check, so a sidecar
    /// the PUT accepts is also small enough to be returned inline.
    /// </summary>
    private const long MaxSidecarBytes = 1L * 1024 * 1024;   // 1 MB
    /// <summary>
    /// Buffer size for line-index scans, byte-range reads and the prefix and suffix copies in file
    /// edits.
    /// </summary>
    private const int  FileIndexChunkBytes = 256 * 1024;
    /// <summary>
    /// Caps the lines in one file window; route-window also uses it as the top of its maxRoutes
    /// clamp.
    /// </summary>
    private const int  MaxWindowLines  = 5000;
    /// <summary>
    /// Caps the bytes read for one window; when a window would need more, the read is cut here and
    /// the reply reports tooManyLines.
    /// </summary>
    private const int  MaxWindowBytes  = 4 * 1024 * 1024;
    /// <summary>
    /// Checked against the raw request body of PATCH /api/chua/file-edits before it is decoded or
    /// parsed.
    /// </summary>
    private const int  MaxEditBodyBytes = 1 * 1024 * 1024;

    /// <summary>
    /// Parsed links of one sidecar plus views derived from them, stamped with the sidecar's length
    /// and UTC mtime so LoadRouteIndex can reuse it while both still match the file on disk.
    /// </summary>
    private sealed class ChuaRouteIndex
    {
        public string SidecarPath = "";
        public long SidecarLength;
        public DateTime SidecarMtimeUtc;
        /// <summary>
        /// Every record in the order it was added, which for a parsed sidecar is the order of its
        /// links array.
        /// </summary>
        public List<ChuaLinkRecord> Links = new List<ChuaLinkRecord>();
        /// <summary>
        /// Only links whose owner line start and end are both positive, sorted by start, then end,
        /// then LinkIdx, so SelectLinksInOwnerWindow can stop scanning at the first link that
        /// starts after a window.
        /// </summary>
        public List<ChuaLinkRecord> OwnerSortedLinks = new List<ChuaLinkRecord>();
        /// <summary>
        /// Links with a missing start or end; SelectLinksInOwnerWindow adds these to every window
        /// whatever its range.
        /// </summary>
        public List<ChuaLinkRecord> UnknownOwnerLinks = new List<ChuaLinkRecord>();
        /// <summary>
        /// Keyed by the record's File string as written, ignoring case, so "A.txt" and "a.txt"
        /// share one bucket; records with a blank File are left out of this map and of
        /// TargetCounts.
        /// </summary>
        public Dictionary<string, List<ChuaLinkRecord>> TargetFileLinks = new Dictionary<string, List<ChuaLinkRecord>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> TargetCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True when the rows came from ChuaDbCache instead of a parse of the sidecar JSON;
        /// responses report it as dbCacheHit.
        /// </summary>
        public bool PersistedCacheHit;
    }

    /// <summary>
    /// Lazily built byte offsets of line starts for one file, stamped with the length and UTC mtime
    /// seen when it was created; GetFileLineIndex replaces it once either differs.
    /// </summary>
    private sealed class ChuaFileLineIndex
    {
        public string Path = "";
        public long Length;
        public DateTime MtimeUtc;
        public List<long> LineStarts = new List<long> { 0L };
        /// <summary>
        /// Bytes scanned so far, which is also the file position where EnsureIndexedThroughLine
        /// resumes.
        /// </summary>
        public long ScannedBytes;
        public bool Complete;
    }

    /// <summary>
    /// Guards only lookups and stores in RouteIndexCache; the build itself runs unlocked, so
    /// concurrent misses on one sidecar each build an index and the later store replaces the
    /// earlier one.
    /// </summary>
    private static readonly object RouteIndexLock = new object();
    private static readonly Dictionary<string, ChuaRouteIndex> RouteIndexCache = new Dictionary<string, ChuaRouteIndex>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the dictionary only; each ChuaFileLineIndex object is itself the lock for scanning it
    /// and for taking snapshots of its fields.
    /// </summary>
    private static readonly object FileLineIndexLock = new object();
    private static readonly Dictionary<string, ChuaFileLineIndex> FileLineIndexCache = new Dictionary<string, ChuaFileLineIndex>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards FileEditEpochs; a path with no entry has epoch 0, and entries only grow through
    /// BumpFileEpochAndInvalidate.
    /// </summary>
    private static readonly object FileEpochLock = new object();
    private static readonly Dictionary<string, long> FileEditEpochs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lock object per full path, created on first use, so two file-edit requests on the same
    /// file run their epoch check, rewrite and bump one after the other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileEditLocks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public static void Init(string dataDir)
    {
        // No plugin-level state; kept as an explicit init hook.
    }

    /// <summary>
    /// Returns true after passing the request to a handler and false for an unknown path or an
    /// unsupported method on a known path, so the caller can try other routes. Path and method are
    /// compared case-sensitively, and a null method is treated as GET.
    /// </summary>
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        KebabHttp.HttpRequestCompat req = ctx.Request;
        string path = req.LocalPath ?? "";
        string method = req.Method ?? "GET";

        switch (path)
        {
            case "/api/chua/owner":
                switch (method)
                {
                    case "GET":   HandleOwnerGet(ctx);   return true;
                    case "PATCH": HandleOwnerPatch(ctx); return true;
                }
                break;
            case "/api/chua/sidecar":
                switch (method)
                {
                    case "PUT":    HandleSidecarPut(ctx);    return true;
                    case "DELETE": HandleSidecarDelete(ctx); return true;
                }
                break;
            case "/api/chua/owner/meta":
                if (method == "GET") { HandleOwnerMetaGet(ctx); return true; }
                break;
            case "/api/chua/anchors":
                if (method == "GET") { HandleAnchorsGet(ctx); return true; }
                break;
            case "/api/chua/file-index/status":
                if (method == "GET") { HandleFileIndexStatusGet(ctx); return true; }
                break;
            case "/api/chua/file-window":
                if (method == "GET") { HandleFileWindowGet(ctx); return true; }
                break;
            case "/api/chua/file-windows":
                if (method == "POST") { HandleFileWindowsPost(ctx); return true; }
                break;
            case "/api/chua/file-edits":
                if (method == "PATCH") { HandleFileEditsPatch(ctx); return true; }
                break;
            case "/api/chua/ai/look":
                if (method == "POST") { HandleAiLookPost(ctx); return true; }
                break;
            case "/api/chua/ai/select":
                if (method == "POST") { HandleAiSelectPost(ctx); return true; }
                break;
            case "/api/chua/ai/edit":
                if (method == "PATCH") { HandleAiEditPatch(ctx); return true; }
                break;
            case "/api/chua/relation-window":
                if (method == "GET") { HandleRelationWindowGet(ctx); return true; }
                break;
            case "/api/chua/context-window":
                if (method == "POST") { HandleContextWindowPost(ctx); return true; }
                break;
            case "/api/chua/route-window":
                if (method == "GET") { HandleRouteWindowGet(ctx); return true; }
                break;
            case "/api/chua/lookup":
                if (method == "GET") { HandleLookupGet(ctx); return true; }
                break;
            case "/api/chua/walk":
                if (method == "GET") { HandleWalkGet(ctx); return true; }
                break;
            case "/api/chua/cache/stats":
                if (method == "GET")  { HandleCacheStatsGet(ctx);  return true; }
                break;
            case "/api/chua/cache/flush":
                if (method == "POST") { HandleCacheFlushPost(ctx); return true; }
                break;
        }
        return false;
    }

    // Map "/abs/path/foo.txt" to "/abs/path/.foo.txt.chua". Kept here so
    // every route derives the sidecar path with one expression and they
    // cannot drift apart.
    private static string SidecarPath(string ownerPath)
    {
        // When the directory is null, as for a root path, Combine with an empty string leaves only
        // the dotted sidecar name.
        string? dir  = Path.GetDirectoryName(ownerPath);
        string  name = Path.GetFileName(ownerPath);
        return Path.Combine(dir ?? "", "." + name + ".chua");
    }

    // Responds 400 + {"ok":false,"error":"path required"} and returns false
    // when ?path is missing/empty. Callers should early-return on false
    // rather than re-validating the path themselves.
    private static bool RequirePathParam(KebabHttp.HTTPCtx ctx, out string ownerPath)
    {
        ownerPath = KebabHttp.QueryGet(ctx, "path");
        if (string.IsNullOrEmpty(ownerPath)) {
            Json(ctx.Response, 400, new { ok = false, error = "path required" });
            return false;
        }
        return true;
    }

    /// <summary>
    /// These internal wrappers let other code in the assembly use the same epoch counter,
    /// line-index invalidation and DbCache invalidation as the file-edits route, so a stale
    /// expectedEpoch is detected across both kinds of edit.
    /// </summary>
    internal static long InternalCurrentFileEpochForAiEdit(string path)
    {
        return CurrentFileEpoch(path);
    }

    internal static long InternalBumpFileEpochAndInvalidateForAiEdit(string path)
    {
        return BumpFileEpochAndInvalidate(path);
    }

    /// <summary>
    /// Only ChuaDbCache is invalidated here; an in-memory RouteIndexCache entry is replaced by
    /// LoadRouteIndex once the sidecar's length or mtime stops matching its stamp.
    /// </summary>
    internal static void InternalInvalidateSidecarForAiEdit(string sidecarPath)
    {
        ChuaDbCache.Invalidate(sidecarPath);
    }

    // ------------------------------------------------------------
    // AI look/select/edit
    //
    // Each handler passes the request body to ChuaAiEditService and emits
    // the returned status and JSON payload verbatim.
    // ------------------------------------------------------------

    private static void HandleAiLookPost(KebabHttp.HTTPCtx ctx)
    {
        HandleAiEditResult(ctx, ChuaAiEditService.HandleLookJson);
    }

    private static void HandleAiSelectPost(KebabHttp.HTTPCtx ctx)
    {
        HandleAiEditResult(ctx, ChuaAiEditService.HandleSelectJson);
    }

    private static void HandleAiEditPatch(KebabHttp.HTTPCtx ctx)
    {
        HandleAiEditResult(ctx, ChuaAiEditService.HandleEditJson);
    }

    /// <summary>
    /// Reads the request body as UTF-8 and forwards it to a service handler,
    /// then writes the handler's status and body.
    /// </summary>
    private static void HandleAiEditResult(KebabHttp.HTTPCtx ctx, Func<string, ChuaAiEditService.ApiResult> handler)
    {
        // A missing body becomes an empty string, so the service handler does all validation and
        // chooses the status for an empty request.
        string raw;
        raw = ctx.Request.Body == null ? "" : Encoding.UTF8.GetString(ctx.Request.Body);
        ChuaAiEditService.ApiResult apiResult = handler(raw);
        Json(ctx.Response, apiResult.Status, apiResult.Body);
    }

    /// <summary>
    /// Single write path for JSON replies; lookup and walk are the exceptions, writing the string
    /// their *Result methods already serialized.
    /// </summary>
    private static void Json(KebabHttp.HTTPResponse res, int status, object payload)
    {
        KebabHttp.WriteJson(res, status, payload);
    }

    /// <summary>
    /// Returns "" when the property is absent, not a string, or a JSON null, so callers cannot tell
    /// an absent value from an empty one; {"path":5} yields "".
    /// </summary>
    private static string JsonStringProp(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String) {
            return "";
        }
        return value.GetString() ?? "";
    }

    /// <summary>
    /// Accepts true and false, a number that fits Int32 and is non-zero, or the strings "true" or
    /// "1" in any case. For example 2 gives true, 0 gives false, 1.5 gives false because
    /// TryGetInt32 fails, and "yes" gives false.
    /// </summary>
    private static bool JsonBoolProp(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement value)) {
            return false;
        }
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out int number) && number != 0,
            JsonValueKind.String => string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value.GetString(), "1", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// Parses "start-end" into a 1-based inclusive range. With fallbacks left at 0: "12-20" gives
    /// (12, 20), "15" gives (15, 15), "12-x" gives (12, 12), "5-0" gives (5, 5), "20-12" is raised
    /// to (20, 20), and "-5" splits into "" and "5", so start falls back to 0 and the result is (0,
    /// 5).
    /// </summary>
    private static (int Start, int End) ParseLineRange(string value, int fallbackStart = 0, int fallbackEnd = 0)
    {
        if (string.IsNullOrWhiteSpace(value)) {
            return (fallbackStart, fallbackEnd);
        }
        // The limit of 2 keeps anything after the first dash in the end part, so "3-4-5" tries to
        // parse "4-5" as the end, fails, and ends at the start.
        string[] parts = value.Split('-', 2);
        int start = int.TryParse(parts[0], out int parsedStart) ? parsedStart : fallbackStart;
        int end = parts.Length > 1 && int.TryParse(parts[1], out int parsedEnd) ? parsedEnd : start;
        if (start <= 0) {
            start = fallbackStart;
        }
        if (end <= 0) {
            end = start > 0 ? start : fallbackEnd;
        }
        if (end < start) {
            end = start;
        }
        return (start, end);
    }

    private static bool IntersectsLineWindow(ChuaLinkRecord link, int lineStart, int lineEnd)
    {
        if (link.OwnerLineStart <= 0 || link.OwnerLineEnd <= 0) {
            return true;
        }
        return link.OwnerLineEnd >= lineStart && link.OwnerLineStart <= lineEnd;
    }

    /// <summary>
    /// Takes the index from three sources in order: the in-memory cache when length and mtime
    /// match; else ChuaDbCache rows stored under that stamp; else a parse of the sidecar JSON,
    /// after which legacy spans are resolved and the rows written back to DbCache. cacheHit is true
    /// only for the in-memory case, buildMs times the rebuild, and parse errors propagate to the
    /// caller.
    /// </summary>
    private static ChuaRouteIndex LoadRouteIndex(string ownerPath, out bool cacheHit, out double buildMs)
    {
        string sidecar = SidecarPath(ownerPath);
        FileInfo info = new FileInfo(sidecar);
        // A missing sidecar gives an empty index that is not cached, with a default
        // SidecarMtimeUtc that context-window turns into a null timestamp.
        if (!info.Exists) {
            cacheHit = false;
            buildMs = 0;
            return new ChuaRouteIndex { SidecarPath = sidecar };
        }

        lock (RouteIndexLock) {
            // The stamp is the pair of length and UTC last-write time read through FileInfo just
            // above; both must equal the cached values for reuse.
            if (RouteIndexCache.TryGetValue(sidecar, out ChuaRouteIndex? cached)
                && cached.SidecarLength == info.Length
                && cached.SidecarMtimeUtc == info.LastWriteTimeUtc) {
                cacheHit = true;
                buildMs = 0;
                return cached;
            }
        }

        // The stopwatch starts after the cache check, so buildMs covers the DbCache read or JSON
        // parse, span resolution and sorting.
        Stopwatch sw = Stopwatch.StartNew();
        ChuaRouteIndex index = new ChuaRouteIndex {
            SidecarPath = sidecar,
            SidecarLength = info.Length,
            SidecarMtimeUtc = info.LastWriteTimeUtc
        };
        // Every record goes into Links; only records with a non-blank File also raise TargetCounts
        // and join that file's TargetFileLinks bucket.
        void AddRecord(ChuaLinkRecord record)
        {
            index.Links.Add(record);
            string file = record.File;
            if (string.IsNullOrWhiteSpace(file)) {
                return;
            }
            // Example: three records targeting "b.txt", "B.txt" and "c.txt" leave TargetCounts as
            // b.txt=2 and c.txt=1, because the dictionary ignores case.
            index.TargetCounts[file] = index.TargetCounts.TryGetValue(file, out int old) ? old + 1 : 1;
            // Group the records per target file for reverse reachability.
            if (!index.TargetFileLinks.TryGetValue(file, out List<ChuaLinkRecord>? linksForFile)) {
                linksForFile = new List<ChuaLinkRecord>();
                index.TargetFileLinks[file] = linksForFile;
            }
            linksForFile.Add(record);
        }

        // DbCache lookup. The live file info (size + mtimeUtc) is the stamp,
        // so the cache invalidates automatically on external sidecar edits.
        List<ChuaLinkRecord>? links = ChuaDbCache.TryRead(sidecar, info.Length, info.LastWriteTimeUtc);
        // One cached row still lacking an owner span while it has words or context is enough to
        // drop the whole cached set and take the parse path below.
        if (links != null && links.Any(NeedsOwnerSpanResolution)) {
            // Cached rows without resolved owner line/col are re-resolved
            // from the sidecar and written back.
            ChuaDbCache.Invalidate(sidecar);
            links = null;
        }
        if (links != null) {
            foreach (ChuaLinkRecord l in links) {
                AddRecord(l);
            }
            index.PersistedCacheHit = true;
        } else {
            // The root must be an object with a links array; otherwise the index stays empty but
            // is still written to DbCache and cached like any other result.
            string raw = File.ReadAllText(sidecar);
            using JsonDocument doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("links", out JsonElement linksElem)
                && linksElem.ValueKind == JsonValueKind.Array) {
                // linkIdx advances for every array element, non-objects included, so links [obj,
                // 5, obj] pass 0 and 2 to FromJsonLink and the index matches the element's
                // position in the sidecar.
                int linkIdx = 0;
                foreach (JsonElement l in linksElem.EnumerateArray()) {
                    if (l.ValueKind != JsonValueKind.Object) {
                        linkIdx++;
                        continue;
                    }
                    AddRecord(ChuaLinkRecord.FromJsonLink(l, linkIdx));
                    linkIdx++;
                }
            }
            // Legacy sidecars may have empty owner line/col and only context +
            // linkedwords. Resolve those spans before persisting or indexing.
            ResolveLegacyOwnerSpans(ownerPath, index.Links);
            // Rows are stored under the length and mtime read before parsing, which is the stamp
            // TryRead compares on the next build.
            ChuaDbCache.Write(sidecar, info.Length, info.LastWriteTimeUtc, index.Links);
        }

        // A link with only one of its owner lines positive lands in UnknownOwnerLinks, the same as
        // one with neither.
        index.UnknownOwnerLinks = index.Links.Where(link => link.OwnerLineStart <= 0 || link.OwnerLineEnd <= 0).ToList();
        index.OwnerSortedLinks = index.Links
            .Where(link => link.OwnerLineStart > 0 && link.OwnerLineEnd > 0)
            .OrderBy(link => link.OwnerLineStart)
            .ThenBy(link => link.OwnerLineEnd)
            .ThenBy(link => link.LinkIdx)
            .ToList();
        sw.Stop();
        // The freshly built index is stored even when the sidecar had no links array, so later
        // calls with the same stamp skip the parse.
        lock (RouteIndexLock) {
            RouteIndexCache[sidecar] = index;
        }
        cacheHit = false;
        buildMs = sw.Elapsed.TotalMilliseconds;
        return index;
    }

    /// <summary>
    /// A link qualifies only while a start or end line is missing and it has linkedwords or context
    /// to search with; a link with neither stays without a span and keeps landing in
    /// UnknownOwnerLinks.
    /// </summary>
    private static bool NeedsOwnerSpanResolution(ChuaLinkRecord link)
    {
        return link != null
            && (link.OwnerLineStart <= 0 || link.OwnerLineEnd <= 0)
            && (!string.IsNullOrWhiteSpace(link.LinkedWords) || !string.IsNullOrWhiteSpace(link.Context));
    }

    /// <summary>
    /// Matches each unresolved link's context against whole owner lines and sets both owner lines
    /// to the first matching line in file order, with columns covering linkedwords within that line
    /// or the whole line. After a link is filled NeedsOwnerSpanResolution turns false, so a later
    /// line with the same text does not move it.
    /// </summary>
    private static void ResolveLegacyOwnerSpans(string ownerPath, List<ChuaLinkRecord> links)
    {
        void AddLookup(Dictionary<string, List<ChuaLinkRecord>> map, string key, ChuaLinkRecord link)
        {
            if (!map.TryGetValue(key, out List<ChuaLinkRecord>? bucket)) {
                bucket = new List<ChuaLinkRecord>();
                map[key] = bucket;
            }
            bucket.Add(link);
        }

        // Returns how many candidates were newly filled on this line, so the caller can lower its
        // remaining count and stop reading early.
        int ResolveContextHits(Dictionary<string, List<ChuaLinkRecord>> map, string lookupLine, string actualLine, int lineNumber)
        {
            if (!map.TryGetValue(lookupLine, out List<ChuaLinkRecord>? candidates)) {
                return 0;
            }
            int filled = 0;
            foreach (ChuaLinkRecord link in candidates) {
                if (!NeedsOwnerSpanResolution(link)) {
                    continue;
                }
                link.OwnerLineStart = lineNumber;
                link.OwnerLineEnd = lineNumber;
                // Columns are 1-based and inclusive. Line "  foo bar" with linkedwords "bar" gives
                // IndexOf 6, so colStart 7 and colEnd 9; with no match the span is 1 to the line
                // length, and an empty line still gets 1 to 1.
                int colStart = 1;
                int colEnd = Math.Max(1, actualLine.Length);
                if (!string.IsNullOrEmpty(link.LinkedWords)) {
                    int found = actualLine.IndexOf(link.LinkedWords, StringComparison.Ordinal);
                    if (found >= 0) {
                        colStart = found + 1;
                        colEnd = found + link.LinkedWords.Length;
                    }
                }
                link.OwnerColStart = Math.Max(1, colStart);
                link.OwnerColEnd = Math.Max(link.OwnerColStart, colEnd);
                filled++;
            }
            return filled;
        }

        // Without an owner file on disk there is nothing to match against, so links keep their
        // empty spans.
        if (links == null || links.Count == 0 || !File.Exists(ownerPath)) {
            return;
        }

        List<ChuaLinkRecord> unresolved = links.Where(NeedsOwnerSpanResolution).ToList();
        if (unresolved.Count == 0) {
            return;
        }

        // exactLookup is keyed by the context as written and probed with the raw line;
        // trimmedLookup holds a context only when trimming changes it, and is probed with the
        // trimmed line. Context "  x = 1" therefore matches raw line "  x = 1" exactly and lines
        // "x = 1" or "\tx = 1" through the trimmed map.
        Dictionary<string, List<ChuaLinkRecord>> exactLookup = new Dictionary<string, List<ChuaLinkRecord>>(StringComparer.Ordinal);
        Dictionary<string, List<ChuaLinkRecord>> trimmedLookup = new Dictionary<string, List<ChuaLinkRecord>>(StringComparer.Ordinal);
        foreach (ChuaLinkRecord link in unresolved) {
            string context = link.Context ?? "";
            if (string.IsNullOrWhiteSpace(context)) {
                continue;
            }
            AddLookup(exactLookup, context, link);
            string trimmed = context.Trim();
            if (trimmed.Length > 0 && !string.Equals(trimmed, context, StringComparison.Ordinal)) {
                AddLookup(trimmedLookup, trimmed, link);
            }
        }

        // Unresolved links with a blank context are counted here but never enter a map, so while
        // any remain the loop reads through to the end of the file.
        int remaining = unresolved.Count;
        try {
            using StreamReader reader = new StreamReader(ownerPath, Encoding.UTF8, true);
            int lineNumber = 0;
            string? line;
            // Stops as soon as every counted link has been filled, saving a read of the rest of
            // the owner.
            while ((line = reader.ReadLine()) != null && remaining > 0) {
                lineNumber++;
                remaining -= ResolveContextHits(exactLookup, line, line, lineNumber);
                if (trimmedLookup.Count > 0) {
                    remaining -= ResolveContextHits(trimmedLookup, line.Trim(), line, lineNumber);
                }
            }
        } catch {
            // Legacy enrichment is best-effort.
        }
    }

    /// <summary>
    /// Returns the unknown-span links plus the sorted links overlapping the window, reordered by
    /// LinkIdx so the result follows sidecar order. For window 10-20, a link on 3-9 is skipped, one
    /// on 5-12 is kept, and the first link starting at 21 ends the scan.
    /// </summary>
    private static List<ChuaLinkRecord> SelectLinksInOwnerWindow(ChuaRouteIndex index, int lineStart, int lineEnd)
    {
        List<ChuaLinkRecord> selected = new List<ChuaLinkRecord>();
        selected.AddRange(index.UnknownOwnerLinks);
        foreach (ChuaLinkRecord link in index.OwnerSortedLinks) {
            // OwnerSortedLinks ascends by start line, so once a start passes lineEnd no later link
            // can overlap the window.
            if (link.OwnerLineStart > lineEnd) {
                break;
            }
            if (!IntersectsLineWindow(link, lineStart, lineEnd)) {
                continue;
            }
            selected.Add(link);
        }
        return selected.OrderBy(link => link.LinkIdx).ToList();
    }

    /// <summary>
    /// Returns no pages when limit is 0 or everything fits in one page. Example: 45 routes with
    /// limit 20 give totalPages 3 at offsets 0, 20 and 40 with counts 20, 20 and 5; maxPages caps
    /// the list while totalPages still reports the full count.
    /// </summary>
    private static object[] BuildRelationLanePages(int selectedRouteCount, int lineStart, int lineEnd, int limit, int maxPages = 512)
    {
        if (limit <= 0 || selectedRouteCount <= limit) {
            return Array.Empty<object>();
        }
        // Ceiling division: (45 + 20 - 1) / 20 = 3.
        int totalPages = (selectedRouteCount + limit - 1) / limit;
        int returnPages = Math.Min(totalPages, maxPages);
        List<object> pages = new List<object>(returnPages);
        for (int page = 0; page < returnPages; page++) {
            int routeOffset = page * limit;
            pages.Add(new
            {
                lineStart,
                lineEnd,
                offset = routeOffset,
                limit,
                count = Math.Min(limit, selectedRouteCount - routeOffset),
                page,
                totalPages,
                cached = true
            });
        }
        return pages.ToArray();
    }

    /// <summary>
    /// Splits the window in halves until each tile holds at most limit links, reaches a single
    /// line, or takes the last tile slot. Counts use IntersectsLineWindow, so unknown-span links
    /// count in every tile. Tiles with no links are dropped, and left-first recursion emits them in
    /// line order.
    /// </summary>
    private static object[] BuildRelationLineTiles(List<ChuaLinkRecord> selectedAll, int lineStart, int lineEnd, int limit, int maxTiles = 64)
    {
        if (selectedAll.Count == 0) {
            return Array.Empty<object>();
        }
        var tiles = new List<object>();
        void AddTile(int start, int end)
        {
            if (tiles.Count >= maxTiles) {
                return;
            }
            int count = selectedAll.Count(link => IntersectsLineWindow(link, start, end));
            if (count <= 0) {
                return;
            }
            // When only one slot remains the tile is added unsplit with covered false, rather than
            // splitting into halves that could not all be stored.
            if (count <= limit || start >= end || tiles.Count >= maxTiles - 1) {
                tiles.Add(new
                {
                    lineStart = start,
                    lineEnd = end,
                    count,
                    covered = count <= limit
                });
                return;
            }
            // Example: window 1-100 with 30 links and limit 10 splits into 1-50 and 51-100; if
            // 1-50 holds 8 it becomes one covered tile, while 51-100 with 22 splits again into
            // 51-75 and 76-100.
            int mid = start + ((end - start) / 2);
            AddTile(start, mid);
            AddTile(mid + 1, end);
        }
        AddTile(lineStart, lineEnd);
        return tiles.ToArray();
    }

    /// <summary>
    /// Returns null when both routes and targets are complete. Otherwise reason names the route
    /// limit first when both were hit, next points to the following page only for route truncation,
    /// and line tiles and lane pages are built only when routes were cut.
    /// </summary>
    private static object? BuildRelationSplitHint(List<ChuaLinkRecord> selectedAll, int lineStart, int lineEnd, int limit, int routeOffset, int returnedRoutes, bool routeComplete, bool targetComplete)
    {
        bool truncated = !routeComplete || !targetComplete;
        if (!truncated) {
            return null;
        }
        // The next offset is the current offset plus the routes returned, capped at the total; 50
        // selected, offset 0 and 20 returned give next offset 20.
        int rowOffset = Math.Min(selectedAll.Count, routeOffset + Math.Max(0, returnedRoutes));
        return new
        {
            reason = !routeComplete ? "route limit reached" : "target limit reached",
            selectedCount = selectedAll.Count,
            returnedRoutes,
            routeOffset,
            limit,
            next = !routeComplete && rowOffset < selectedAll.Count ? new { lineStart, lineEnd, offset = rowOffset, limit } : null,
            lines = !routeComplete ? BuildRelationLineTiles(selectedAll, lineStart, lineEnd, limit) : Array.Empty<object>(),
            lanes = !routeComplete ? BuildRelationLanePages(selectedAll.Count, lineStart, lineEnd, limit) : Array.Empty<object>(),
            targets = !targetComplete ? new { reason = "target limit reached" } : null
        };
    }

    /// <summary>
    /// A rooted link path is normalized as is; a relative one is resolved against the owner's
    /// directory, so owner /p/a.txt with "../b.txt" gives /b.txt. A path that GetFullPath rejects
    /// gives "".
    /// </summary>
    private static string ResolveTargetPath(string ownerPath, string rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) {
            return "";
        }
        try {
            return Path.IsPathRooted(rel)
                ? Path.GetFullPath(rel)
                : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ownerPath) ?? "", rel));
        } catch {
            return "";
        }
    }

    /// <summary>
    /// Keyed by full path; throws FileNotFoundException, which the window and status routes turn
    /// into 404. A cached index is replaced by a fresh unscanned one once length or mtime differ,
    /// and creation happens inside the lock so concurrent callers share one object. An empty file
    /// starts Complete with LineStarts [0].
    /// </summary>
    private static ChuaFileLineIndex GetFileLineIndex(string path, out bool cacheHit)
    {
        string full = Path.GetFullPath(path);
        FileInfo info = new FileInfo(full);
        if (!info.Exists) {
            throw new FileNotFoundException("file not found", full);
        }
        lock (FileLineIndexLock) {
            if (FileLineIndexCache.TryGetValue(full, out ChuaFileLineIndex? cached)
                && cached.Length == info.Length
                && cached.MtimeUtc == info.LastWriteTimeUtc) {
                cacheHit = true;
                return cached;
            }
            ChuaFileLineIndex index = new ChuaFileLineIndex {
                Path = full,
                Length = info.Length,
                MtimeUtc = info.LastWriteTimeUtc,
                ScannedBytes = 0,
                Complete = info.Length == 0
            };
            FileLineIndexCache[full] = index;
            cacheHit = false;
            return index;
        }
    }

    /// <summary>
    /// Needs lineEnd + 1 starts so the end of lineEnd, which is the start of the next line, is
    /// known: lineEnd 10 needs 11 entries. Scans from ScannedBytes under the index lock and returns
    /// the bytes and milliseconds of this call, or (0, 0) when nothing was needed.
    /// </summary>
    private static (long scannedBytes, double scanMs) EnsureIndexedThroughLine(ChuaFileLineIndex index, int lineEnd)
    {
        // Every newline in a chunk is recorded, so a single call can leave far more starts than
        // targetIndexedLines.
        int targetIndexedLines = Math.Max(1, lineEnd + 1);
        lock (index) {
            if (index.Complete || index.LineStarts.Count >= targetIndexedLines) {
                return (0, 0);
            }
            Stopwatch sw = Stopwatch.StartNew();
            long scannedNow = 0;
            using FileStream fs = new FileStream(index.Path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileIndexChunkBytes, FileOptions.SequentialScan);
            // Resumes where the last scan stopped; FileShare.ReadWrite and Delete let other
            // writers and renamers keep working on the file meanwhile.
            fs.Seek(index.ScannedBytes, SeekOrigin.Begin);
            byte[] buffer = new byte[FileIndexChunkBytes];
            while (!index.Complete && index.LineStarts.Count < targetIndexedLines) {
                int read = fs.Read(buffer, 0, buffer.Length);
                if (read <= 0) {
                    index.Complete = true;
                    break;
                }
                long chunkStart = index.ScannedBytes;
                for (int i = 0; i < read; i++) {
                    // A newline at byte p makes p + 1 the next line start. A trailing newline
                    // records a start equal to Length, so a file "a\n" ends with starts [0, 2] and
                    // a count of 2.
                    if (buffer[i] == (byte)'\n') {
                        long nextStart = chunkStart + i + 1;
                        // Offsets beyond the length stamped when the index was created, from bytes
                        // appended since, are not recorded.
                        if (nextStart <= index.Length) {
                            index.LineStarts.Add(nextStart);
                        }
                    }
                }
                index.ScannedBytes += read;
                scannedNow += read;
                // Complete is set either here or when Read returns 0, and once set the index never
                // scans again.
                if (index.ScannedBytes >= index.Length) {
                    index.Complete = true;
                }
            }
            sw.Stop();
            return (scannedNow, sw.Elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Returns 0 for a path that has never been edited; keys are full paths compared ignoring case.
    /// </summary>
    private static long CurrentFileEpoch(string path)
    {
        string full = Path.GetFullPath(path);
        lock (FileEpochLock) {
            return FileEditEpochs.TryGetValue(full, out long epoch) ? epoch : 0;
        }
    }

    /// <summary>
    /// Increments under the epoch lock and then drops the line index under its own lock, so the
    /// next window or edit rescans the new content instead of using old offsets. Epochs live only
    /// in this process's memory.
    /// </summary>
    private static long BumpFileEpochAndInvalidate(string path)
    {
        string full = Path.GetFullPath(path);
        long nextEpoch;
        lock (FileEpochLock) {
            FileEditEpochs.TryGetValue(full, out long current);
            nextEpoch = current + 1;
            FileEditEpochs[full] = nextEpoch;
        }
        lock (FileLineIndexLock) {
            FileLineIndexCache.Remove(full);
        }
        return nextEpoch;
    }

    // Reads the byte range [startByte, endByte), clamped to non-negative
    // offsets and capped at 4 MB per read.
    private static byte[] ReadFileByteRange(string path, long startByte, long endByte, out int bytesRead)
    {
        // Example: startByte -5 and endByte 10 read bytes 0 to 9; an endByte below the start gives
        // a zero-length read.
        long start = Math.Max(0, startByte);
        long end = Math.Max(start, endByte);
        int readLength = (int)Math.Min(MaxWindowBytes, end - start);
        byte[] buffer = new byte[readLength];
        bytesRead = 0;
        using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, FileIndexChunkBytes, FileOptions.RandomAccess);
        fs.Seek(start, SeekOrigin.Begin);
        // FileStream.Read may return fewer bytes than asked, so the loop keeps reading until the
        // buffer is full or the file ends.
        while (bytesRead < buffer.Length) {
            int n = fs.Read(buffer, bytesRead, buffer.Length - bytesRead);
            if (n <= 0) {
                break;
            }
            bytesRead += n;
        }
        // A short read at end of file returns a trimmed copy, so the array length always equals
        // bytesRead.
        if (bytesRead == buffer.Length) {
            return buffer;
        }
        byte[] trimmed = new byte[bytesRead];
        Array.Copy(buffer, trimmed, bytesRead);
        return trimmed;
    }
    /// <summary>
    /// The first newline within the first 64 KB decides: CRLF when the byte before it is \r,
    /// otherwise LF; with no newline in that range the result is "\n". File edits use it to
    /// terminate replacement text.
    /// </summary>
    private static string ReadLineEndingHint(string path)
    {
        // Sized from the current file length, so a file shorter than 64 KB gets an exact buffer
        // and an empty file a zero-length one.
        byte[] head = new byte[Math.Min(64L * 1024L, new FileInfo(path).Length)];
        using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        int n = fs.Read(head, 0, head.Length);
        for (int i = 0; i < n; i++) {
            if (head[i] == (byte)'\n') {
                // A newline at byte 0 has no byte before it and counts as LF.
                return i > 0 && head[i - 1] == (byte)'\r' ? "\r\n" : "\n";
            }
        }
        return "\n";
    }

    // ------------------------------------------------------------
    // GET /api/chua/owner?path=<abs>
    // ------------------------------------------------------------
    private static void HandleOwnerGet(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }

        // Owner and sidecar are handled independently: a missing owner still returns sidecar
        // details, and a missing sidecar still returns owner text.
        string sidecar = SidecarPath(owner);
        bool ownerExists = File.Exists(owner);

        long   ownerSize    = 0;
        string? ownerMtime  = null;
        string? ownerText   = null;
        bool   ownerTooLarge = false;
        long ownerLines = 0;
        // Both branches count a final line without a newline: "a\nb" gives 2, "a\nb\n" gives 2 and
        // an empty file gives 0.
        if (ownerExists) {
            FileInfo oi = new FileInfo(owner);
            ownerSize  = oi.Length;
            ownerMtime = oi.LastWriteTimeUtc.ToString("O");
            // Up to 1 MB the text is decoded and counted in chars; above that only newline bytes
            // are counted and ownerText stays null.
            if (oi.Length <= OwnerInlineMaxBytes) {
                try {
                    // ReadAllText decodes as UTF-8 unless a byte-order mark says otherwise, so
                    // '\n' counts match the byte scan for UTF-8 files.
                    ownerText = File.ReadAllText(owner);
                    ownerLines = 0;
                    for (int li = 0; li < ownerText.Length; li++) {
                        if (ownerText[li] == '\n') {
                            ownerLines++;
                        }
                    }
                    if (ownerText.Length > 0 && ownerText[ownerText.Length - 1] != '\n') {
                        ownerLines++;
                    } else if (ownerText.Length == 0) {
                        ownerLines = 0;
                    }
                } catch (Exception ex) {
                    Json(ctx.Response, 500, new { ok = false, error = "owner read failed: " + ex.Message });
                    return;
                }
            } else {
                // The large-owner branch streams in 64 KB chunks, so memory stays bounded whatever
                // the owner's size.
                ownerTooLarge = true;
                try {
                    using (FileStream ofs = new FileStream(owner, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan)) {
                        byte[] buf = new byte[64 * 1024];
                        int read;
                        bool lastByteNewline = false;
                        while ((read = ofs.Read(buf, 0, buf.Length)) > 0) {
                            for (int i = 0; i < read; i++) {
                                if (buf[i] == (byte)'\n') {
                                    ownerLines++;
                                }
                            }
                            if (read > 0) {
                                // Only the last byte of the final chunk decides whether a trailing
                                // unterminated line is counted.
                                lastByteNewline = buf[read - 1] == (byte)'\n';
                            }
                        }
                        if (ownerSize > 0 && !lastByteNewline) {
                            ownerLines++;
                        }
                    }
                } catch (Exception ex) {
                    Json(ctx.Response, 500, new { ok = false, error = "owner line-scan failed: " + ex.Message });
                    return;
                }
            }
        }

        bool sidecarExists = File.Exists(sidecar);
        // Inline sidecar content is on by default; only sidecar=0 or sidecar=false, in any case,
        // turns it off.
        bool wantInline = !string.Equals(KebabHttp.QueryGet(ctx, "sidecar"), "0", StringComparison.OrdinalIgnoreCase)
                       && !string.Equals(KebabHttp.QueryGet(ctx, "sidecar"), "false", StringComparison.OrdinalIgnoreCase);

        JsonElement? inline = null;
        bool sidecarTooLarge = false;
        long sidecarSize = 0;

        if (sidecarExists) {
            try {
                FileInfo si = new FileInfo(sidecar);
                sidecarSize = si.Length;
                // An oversized sidecar is flagged and not read, so it cannot produce a 422 here
                // even if its JSON is malformed.
                if (si.Length > MaxSidecarBytes) {
                    sidecarTooLarge = true;
                } else if (wantInline) {
                    string raw = File.ReadAllText(sidecar);
                    // A whitespace-only sidecar leaves sidecar null while sidecarExists stays
                    // true.
                    if (!string.IsNullOrWhiteSpace(raw)) {
                        inline = JsonSerializer.Deserialize<JsonElement>(raw);
                    }
                }
            } catch (JsonException jex) {
                // Malformed sidecar JSON gets 422, separate from the 500 used for I/O failures, so
                // clients can tell bad content from an unreadable file.
                Json(ctx.Response, 422, new {
                    ok    = false,
                    error = "sidecar JSON parse failed: " + jex.Message,
                    path  = sidecar
                });
                return;
            } catch (Exception ex) {
                Json(ctx.Response, 500, new { ok = false, error = "sidecar read failed: " + ex.Message });
                return;
            }
        }

        Json(ctx.Response, 200, new {
            ok            = true,
            path          = owner,
            ownerExists,
            ownerText,
            ownerSizeBytes = ownerSize,
            ownerModifiedUtc = ownerMtime,
            ownerTooLarge,
            ownerLines,

            sidecarExists,
            sidecarPath        = sidecar,
            sidecarSizeBytes   = sidecarSize,
            sidecarTooLarge,
            sidecar            = inline
        });
    }

    // ------------------------------------------------------------
    // PATCH /api/chua/owner?path=<abs>   { "text": "..." }
    // ------------------------------------------------------------
    private static void HandleOwnerPatch(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }

        try {
            if (ctx.Request.Body == null || ctx.Request.Body.Length == 0) {
                Json(ctx.Response, 400, new { ok = false, error = "body required" });
                return;
            }
            string raw = Encoding.UTF8.GetString(ctx.Request.Body);
            JsonElement body = JsonSerializer.Deserialize<JsonElement>(raw);
            string? text = body.TryGetProperty("text", out JsonElement te) && te.ValueKind == JsonValueKind.String
                ? te.GetString()
                : null;
            if (text == null) {
                Json(ctx.Response, 400, new { ok = false, error = "body.text required (string)" });
                return;
            }
            // The 5 MB cap counts UTF-8 bytes of the decoded text, so non-ASCII text reaches it in
            // fewer characters.
            if (Encoding.UTF8.GetByteCount(text) > MaxOwnerBytes) {
                Json(ctx.Response, 413, new { ok = false, error = "owner text exceeds 5 MB" });
                return;
            }

            // Parent directories are created so a patch can create an owner file in a new folder.
            Directory.CreateDirectory(Path.GetDirectoryName(owner)!);
            // Written without a byte-order mark, straight to the owner rather than through a tmp
            // file; the edit epoch is left unchanged, and GetFileLineIndex replaces any cached
            // line index once length or mtime differ.
            File.WriteAllText(owner, text, new UTF8Encoding(false));
            FileInfo info = new FileInfo(owner);
            Json(ctx.Response, 200, new {
                ok        = true,
                path      = owner,
                sizeBytes = info.Length,
                modifiedUtc = info.LastWriteTimeUtc.ToString("O")
            });
        } catch (JsonException jex) {
            Json(ctx.Response, 400, new { ok = false, error = "body JSON parse failed: " + jex.Message });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    // ------------------------------------------------------------
    // PUT /api/chua/sidecar?path=<abs>  body: raw .<basename>.chua JSON
    //
    // Atomically writes the sidecar via a tmp-then-move pattern. Bodies over
    // 1 MB are rejected, and the body is validated as parseable JSON before
    // touching disk so a malformed PUT cannot replace a good sidecar with a
    // corrupt one.
    // ------------------------------------------------------------
    private static void HandleSidecarPut(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }

        try {
            if (ctx.Request.Body == null || ctx.Request.Body.Length == 0) {
                Json(ctx.Response, 400, new { ok = false, error = "sidecar body required" });
                return;
            }
            // The 1 MB cap is checked on the raw body bytes before any decoding.
            if (ctx.Request.Body.Length > MaxSidecarBytes) {
                Json(ctx.Response, 413, new { ok = false, error = "sidecar exceeds 1 MB" });
                return;
            }

            string raw = Encoding.UTF8.GetString(ctx.Request.Body);

            // Parse once up-front purely to reject malformed bodies. The
            // bytes on disk are exactly what the client sent, no
            // normalization.
            try {
                JsonSerializer.Deserialize<JsonElement>(raw);
            } catch (JsonException jex) {
                Json(ctx.Response, 400, new { ok = false, error = "sidecar body is not valid JSON: " + jex.Message });
                return;
            }

            // RouteIndexCache is not touched here; LoadRouteIndex rebuilds once the new sidecar's
            // length or mtime differs from its stamp.
            string sidecar = SidecarPath(owner);
            Directory.CreateDirectory(Path.GetDirectoryName(sidecar)!);

            // Write to a sibling tmp file in the same directory (so the
            // rename stays on one filesystem), then replace the destination
            // via File.Move(overwrite: true).
            string tmp = sidecar + ".tmp";
            File.WriteAllText(tmp, raw, new UTF8Encoding(false));
            File.Move(tmp, sidecar, true);

            // Invalidate the DbCache entry so subsequent reads re-load from
            // the new sidecar text.
            ChuaDbCache.Invalidate(sidecar);

            FileInfo info = new FileInfo(sidecar);
            Json(ctx.Response, 200, new {
                ok        = true,
                path      = sidecar,
                sizeBytes = info.Length,
                modifiedUtc = info.LastWriteTimeUtc.ToString("O")
            });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    // ------------------------------------------------------------
    // DELETE /api/chua/sidecar?path=<abs>
    // ------------------------------------------------------------
    private static void HandleSidecarDelete(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }

        try {
            string sidecar = SidecarPath(owner);
            // Deleting an absent sidecar still answers 200 with deleted false, so repeated deletes
            // give the same result.
            bool existed = File.Exists(sidecar);
            if (existed) {
                File.Delete(sidecar);
            }
            // Drop any cached copy of the just-deleted sidecar so later reads
            // do not serve stale DbCache rows.
            ChuaDbCache.Invalidate(sidecar);
            Json(ctx.Response, 200, new {
                ok      = true,
                path    = sidecar,
                deleted = existed
            });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    // ------------------------------------------------------------
    // GET /api/chua/owner/meta?path=<abs>
    //
    // Lightweight version of /api/chua/owner that returns size,
    // modifiedUtc, line count and a 12-char SHA1 prefix of the owner plus
    // the sidecar stats, WITHOUT the full text payload. Lines are counted
    // by streaming \n bytes in 64 KB chunks.
    // ------------------------------------------------------------
    private static void HandleOwnerMetaGet(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }

        try
        {
            bool exists = File.Exists(owner);
            long   size    = 0;
            string? mtime  = null;
            long   lines   = 0;
            string? sha1   = null;

            // Hash, line count and newline tracking come from one pass over the file, so a large
            // owner is read only once.
            if (exists) {
                FileInfo fi = new FileInfo(owner);
                size  = fi.Length;
                mtime = fi.LastWriteTimeUtc.ToString("O");

                using FileStream fs = new FileStream(owner, FileMode.Open, FileAccess.Read,
                                                     FileShare.ReadWrite, 64 * 1024,
                                                     FileOptions.SequentialScan);
                // TransformBlock feeds each chunk, and TransformFinalBlock with zero bytes
                // finishes the digest so Hash becomes readable.
                using var sha = System.Security.Cryptography.SHA1.Create();
                byte[] buf = new byte[64 * 1024];
                int read;
                bool lastByteNewline = false;
                while ((read = fs.Read(buf, 0, buf.Length)) > 0) {
                    sha.TransformBlock(buf, 0, read, null, 0);
                    for (int i = 0; i < read; i++) {
                        if (buf[i] == (byte)'\n') lines++;
                    }
                    lastByteNewline = buf[read - 1] == (byte)'\n';
                }
                sha.TransformFinalBlock(buf, 0, 0);
                // Same rule as the owner GET: a non-empty file whose last byte is not a newline
                // gets one more line.
                if (size > 0 && !lastByteNewline) {
                    lines++;
                }
                // Keeps the first 12 hex digits of the 40-digit SHA-1, lowercased.
                sha1 = Convert.ToHexString(sha.Hash!).Substring(0, 12).ToLowerInvariant();
            }

            string sidecarPath = SidecarPath(owner);
            bool   sidecarExists = File.Exists(sidecarPath);
            long   sidecarSize = 0;
            string? sidecarMtime = null;
            if (sidecarExists) {
                FileInfo sfi = new FileInfo(sidecarPath);
                sidecarSize  = sfi.Length;
                sidecarMtime = sfi.LastWriteTimeUtc.ToString("O");
            }

            Json(ctx.Response, 200, new {
                ok                 = true,
                path               = owner,
                ownerExists        = exists,
                ownerSizeBytes     = size,
                ownerModifiedUtc   = mtime,
                ownerLines         = lines,
                ownerSha1Prefix    = sha1,

                sidecarExists      = sidecarExists,
                sidecarPath        = sidecarPath,
                sidecarSizeBytes   = sidecarSize,
                sidecarModifiedUtc = sidecarMtime
            });
        }
        catch (Exception ex)
        {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    // ------------------------------------------------------------
    // GET /api/chua/file-index/status?path=<abs>&ensureLine=<1-based>
    //
    // Returns file metadata and how much of the line index exists,
    // optionally building enough of the index to reach a requested line.
    // ------------------------------------------------------------
    private static void HandleFileIndexStatusGet(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }
        try {
            bool indexCacheHit;
            ChuaFileLineIndex index = GetFileLineIndex(owner, out indexCacheHit);
            // ensureLine is 1-based; a negative, missing or non-numeric value becomes 0, which
            // skips scanning and only reports the current state.
            int ensureLine = int.TryParse(KebabHttp.QueryGet(ctx, "ensureLine"), out int ensureParsed)
                ? Math.Max(0, ensureParsed)
                : 0;
            // A positive value scans until line ensureLine + 1 has a start or the file ends.
            var scan = ensureLine > 0 ? EnsureIndexedThroughLine(index, ensureLine) : (scannedBytes: 0L, scanMs: 0.0);
            // The reply is built under the index lock so indexedThroughLine, scannedBytes and
            // indexComplete come from one consistent state.
            lock (index) {
                Json(ctx.Response, 200, new {
                    ok = true,
                    path = index.Path,
                    exists = true,
                    sizeBytes = index.Length,
                    modifiedUtc = index.MtimeUtc.ToString("O"),
                    fileEpoch = CurrentFileEpoch(index.Path),
                    indexedThroughLine = index.LineStarts.Count,
                    scannedBytes = index.ScannedBytes,
                    indexComplete = index.Complete,
                    lineCount = index.Complete ? index.LineStarts.Count : (int?)null,
                    cacheHit = indexCacheHit,
                    ensuredLine = ensureLine,
                    newlyIndexedBytes = scan.scannedBytes,
                    newlyIndexedMs = Math.Round(scan.scanMs, 1)
                });
            }
        } catch (FileNotFoundException fex) {
            Json(ctx.Response, 404, new { ok = false, error = fex.Message, path = fex.FileName });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    // ------------------------------------------------------------
    // GET /api/chua/file-window?path=<abs>&lineStart=<1-based>&lineCount=<n>
    // GET /api/chua/file-window?path=<abs>&lineStart=<1-based>&lineEnd=<n>
    //
    // Raw owner-file viewport primitive: returns exact requested lines plus
    // byte offsets and truncation state, capped at 5,000 lines / 4 MB text
    // read per call.
    // ------------------------------------------------------------
    private static void HandleFileWindowGet(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }
        try {
            // Defaults are lineStart 1 and 200 lines; lineEnd takes precedence over lineCount, and
            // lineStart 10 with lineCount 5 gives lineEnd 14.
            int lineStart = int.TryParse(KebabHttp.QueryGet(ctx, "lineStart"), out int ls) ? Math.Max(1, ls) : 1;
            int lineEnd;
            if (int.TryParse(KebabHttp.QueryGet(ctx, "lineEnd"), out int le)) {
                lineEnd = Math.Max(lineStart, le);
            } else {
                int lineCount = int.TryParse(KebabHttp.QueryGet(ctx, "lineCount"), out int lc) ? Math.Max(1, lc) : 200;
                lineEnd = lineStart + lineCount - 1;
            }
            // Caps the window at 5,000 lines: lineStart 1 with lineEnd 9000 gives effectiveEnd
            // 5000.
            int effectiveEnd = Math.Min(lineEnd, lineStart + MaxWindowLines - 1);
            bool cacheHit;
            ChuaFileLineIndex index = GetFileLineIndex(owner, out cacheHit);
            // Ensures the start of line effectiveEnd + 1 is known, which is where the read will
            // end.
            var scan = EnsureIndexedThroughLine(index, effectiveEnd);
            List<long> lineStarts;
            long fileLength;
            DateTime modifiedUtc;
            bool indexComplete;
            long scannedBytes;
            // The list is copied under the lock, so the offsets used below cannot change while
            // another request extends the index.
            lock (index) {
                lineStarts = index.LineStarts.ToList();
                fileLength = index.Length;
                modifiedUtc = index.MtimeUtc;
                indexComplete = index.Complete;
                scannedBytes = index.ScannedBytes;
            }
            // A start past the last line of a fully indexed file gives an empty window with
            // lineStart and lineEnd 0 instead of an error.
            if (indexComplete && lineStart > lineStarts.Count) {
                Json(ctx.Response, 200, new {
                    ok = true,
                    path = Path.GetFullPath(owner),
                    exists = true,
                    sizeBytes = fileLength,
                    modifiedUtc = modifiedUtc.ToString("O"),
                    fileEpoch = CurrentFileEpoch(owner),
                    lineStartRequested = lineStart,
                    lineEndRequested = effectiveEnd,
                    lineStart = 0,
                    lineEnd = 0,
                    lines = Array.Empty<object>(),
                    index = new {
                        indexCacheHit = cacheHit,
                        indexedThroughLine = lineStarts.Count,
                        scannedBytes,
                        indexComplete,
                        lineCount = lineStarts.Count,
                        ensureScannedBytes = scan.scannedBytes,
                        ensureMs = Math.Round(scan.scanMs, 1),
                        readBytes = 0,
                        tooManyLines = false
                    }
                });
                return;
            }
            // The read begins at line lineStart's own offset, or at the last known start when the
            // index holds fewer entries.
            int firstIndexedLine = Math.Min(lineStart, lineStarts.Count);
            long readStart = lineStarts[Math.Max(0, firstIndexedLine - 1)];
            long readEnd;
            bool endedEarly = false;
            // The read ends at the start of line effectiveEnd + 1 when known, at file end when the
            // index is complete, or 4 MB past the start when neither holds. For "a\nbb\nccc" with
            // starts [0, 2, 5] and effectiveEnd 3, the count is not above 3, so the read runs to
            // length 8.
            if (lineStarts.Count > effectiveEnd) {
                readEnd = lineStarts[effectiveEnd];
            } else if (indexComplete) {
                readEnd = fileLength;
            } else {
                readEnd = Math.Min(fileLength, readStart + MaxWindowBytes);
                endedEarly = true;
            }
            // Long lines can still exceed 4 MB within the line cap; the read is cut there and
            // tooManyLines reports it.
            if (readEnd - readStart > MaxWindowBytes) {
                readEnd = readStart + MaxWindowBytes;
                endedEarly = true;
            }

            byte[] raw = ReadFileByteRange(Path.GetFullPath(owner), readStart, readEnd, out int rawBytesRead);
            string decoded = Encoding.UTF8.GetString(raw, 0, rawBytesRead);
            string[] parts = decoded.Split('\n');
            int requestedCount = effectiveEnd - lineStart + 1;
            List<object> lines = new List<object>();
            for (int i = 0; i < parts.Length && i < requestedCount; i++) {
                int ln = lineStart + i;
                if (ln < 1) {
                    continue;
                }
                // Stripping a trailing \r makes CRLF lines come out without it, while the byte
                // offsets below still include the terminator.
                string text = parts[i].EndsWith("\r", StringComparison.Ordinal)
                    ? parts[i].Substring(0, parts[i].Length - 1)
                    : parts[i];
                // Uses the index offset when that line's start is known, otherwise the read start
                // plus the UTF-8 byte count of the earlier parts joined with '\n'.
                long byteStart = lineStarts.Count >= ln
                    ? lineStarts[ln - 1]
                    : readStart + Encoding.UTF8.GetByteCount(string.Join('\n', parts.Take(i)));
                // byteEnd is the start of the next line, so it covers the terminator while
                // byteLength does not: "bb\r\n" at byte 2 gives byteEnd 6 and byteLength 2.
                long byteEnd = (lineStarts.Count > ln)
                    ? lineStarts[ln]
                    : (indexComplete ? fileLength : byteStart + Encoding.UTF8.GetByteCount(text));
                lines.Add(new {
                    line = ln,
                    text,
                    byteStart,
                    byteEnd,
                    byteLength = Encoding.UTF8.GetByteCount(text),
                    textLength = text.Length,
                    expandedTextLength = text.Length
                });
            }
            Json(ctx.Response, 200, new {
                ok = true,
                path = Path.GetFullPath(owner),
                exists = true,
                sizeBytes = fileLength,
                modifiedUtc = modifiedUtc.ToString("O"),
                fileEpoch = CurrentFileEpoch(owner),
                lineStartRequested = lineStart,
                lineEndRequested = effectiveEnd,
                lineStart = lines.Count > 0 ? lineStart : 0,
                lineEnd = lines.Count > 0 ? lineStart + lines.Count - 1 : 0,
                lines,
                index = new {
                    indexCacheHit = cacheHit,
                    indexedThroughLine = lineStarts.Count,
                    scannedBytes,
                    indexComplete,
                    lineCount = indexComplete ? lineStarts.Count : (int?)null,
                    ensureScannedBytes = scan.scannedBytes,
                    ensureMs = Math.Round(scan.scanMs, 1),
                    readBytes = rawBytesRead,
                    tooManyLines = endedEarly,
                    tooManyLinesCap = MaxWindowLines,
                    readByteCap = MaxWindowBytes
                }
            });
        } catch (FileNotFoundException fex) {
            Json(ctx.Response, 404, new { ok = false, error = fex.Message, path = fex.FileName });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    // Builds one file-window payload (same shape as GET /api/chua/file-window)
    // for the batched POST /api/chua/file-windows route.
    private static object BuildFileWindowPayload(string owner, int lineStart, int requestedEnd)
    {
        // Same windowing as GET /api/chua/file-window, taking numbers instead of query strings;
        // the path is normalized first so the index and epoch lookups use the full path. A change
        // to the rules in one needs the same change in the other to keep the shared reply shape.
        owner = Path.GetFullPath(owner);
        lineStart = Math.Max(1, lineStart);
        // lineStart is raised to 1 and the end to at least the start and at most 5,000 lines on:
        // lineStart 0 with requestedEnd 0 gives the range 1-1.
        int windowEnd = Math.Min(Math.Max(lineStart, requestedEnd), lineStart + MaxWindowLines - 1);
        ChuaFileLineIndex index = GetFileLineIndex(owner, out bool cacheHit);
        var scan = EnsureIndexedThroughLine(index, windowEnd);
        List<long> starts;
        long length;
        DateTime mtime;
        bool complete;
        long scanned;
        lock (index) {
            starts = index.LineStarts.ToList();
            length = index.Length;
            mtime = index.MtimeUtc;
            complete = index.Complete;
            scanned = index.ScannedBytes;
        }
        // Same empty reply as the GET route when the start lies beyond the last line of a complete
        // index.
        if (complete && lineStart > starts.Count) {
            return new {
                ok = true,
                path = owner,
                exists = true,
                sizeBytes = length,
                modifiedUtc = mtime.ToString("O"),
                fileEpoch = CurrentFileEpoch(owner),
                lineStartRequested = lineStart,
                lineEndRequested = windowEnd,
                lineStart = 0,
                lineEnd = 0,
                lines = Array.Empty<object>(),
                index = new {
                    indexCacheHit = cacheHit,
                    indexedThroughLine = starts.Count,
                    scannedBytes = scanned,
                    indexComplete = complete,
                    lineCount = starts.Count,
                    ensureScannedBytes = scan.scannedBytes,
                    ensureMs = Math.Round(scan.scanMs, 1),
                    readBytes = 0,
                    tooManyLines = false
                }
            };
        }
        // Read bounds, the 4 MB cut and per-line offsets below follow the GET route step for step.
        long from = starts[Math.Max(0, Math.Min(lineStart, starts.Count) - 1)];
        long to;
        bool truncated = false;
        if (starts.Count > windowEnd) {
            to = starts[windowEnd];
        } else if (complete) {
            to = length;
        } else {
            to = Math.Min(length, from + MaxWindowBytes);
            truncated = true;
        }
        if (to - from > MaxWindowBytes) {
            to = from + MaxWindowBytes;
            truncated = true;
        }

        byte[] bytes = ReadFileByteRange(owner, from, to, out int bytesRead);
        string[] rows = Encoding.UTF8.GetString(bytes, 0, bytesRead).Split('\n');
        int wanted = windowEnd - lineStart + 1;
        List<object> lines = new List<object>();
        for (int row = 0; row < rows.Length && row < wanted; row++) {
            int lineNumber = lineStart + row;
            if (lineNumber < 1) {
                continue;
            }
            string text = rows[row].EndsWith("\r", StringComparison.Ordinal)
                ? rows[row].Substring(0, rows[row].Length - 1)
                : rows[row];
            long byteStart = starts.Count >= lineNumber
                ? starts[lineNumber - 1]
                : from + Encoding.UTF8.GetByteCount(string.Join('\n', rows.Take(row)));
            long byteEnd = starts.Count > lineNumber
                ? starts[lineNumber]
                : (complete ? length : byteStart + Encoding.UTF8.GetByteCount(text));
            lines.Add(new {
                line = lineNumber,
                text,
                byteStart,
                byteEnd,
                byteLength = Encoding.UTF8.GetByteCount(text),
                textLength = text.Length,
                expandedTextLength = text.Length
            });
        }
        return new {
            ok = true,
            path = owner,
            exists = true,
            sizeBytes = length,
            modifiedUtc = mtime.ToString("O"),
            fileEpoch = CurrentFileEpoch(owner),
            lineStartRequested = lineStart,
            lineEndRequested = windowEnd,
            lineStart = lines.Count > 0 ? lineStart : 0,
            lineEnd = lines.Count > 0 ? lineStart + lines.Count - 1 : 0,
            lines,
            index = new {
                indexCacheHit = cacheHit,
                indexedThroughLine = starts.Count,
                scannedBytes = scanned,
                indexComplete = complete,
                lineCount = complete ? starts.Count : (int?)null,
                ensureScannedBytes = scan.scannedBytes,
                ensureMs = Math.Round(scan.scanMs, 1),
                readBytes = bytesRead,
                tooManyLines = truncated,
                tooManyLinesCap = MaxWindowLines,
                readByteCap = MaxWindowBytes
            }
        };
    }

    // ------------------------------------------------------------
    // POST /api/chua/file-windows
    //   { "windows": [ { "path": ..., "fileId": ..., "lineStart": 1, "lineEnd": 200 }, ... ] }
    //
    // Batched file-window reads, at most 32 windows per call.
    // ------------------------------------------------------------
    private static void HandleFileWindowsPost(KebabHttp.HTTPCtx ctx)
    {
        try {
            if (ctx.Request.Body == null || ctx.Request.Body.Length == 0) {
                Json(ctx.Response, 400, new { ok = false, error = "body required" });
                return;
            }
            string raw = Encoding.UTF8.GetString(ctx.Request.Body);
            JsonElement body = JsonSerializer.Deserialize<JsonElement>(raw);
            if (!body.TryGetProperty("windows", out JsonElement windowsEl) || windowsEl.ValueKind != JsonValueKind.Array) {
                Json(ctx.Response, 400, new { ok = false, error = "body.windows required" });
                return;
            }
            List<object> windows = new List<object>();
            // Only the first 32 array entries are processed; the rest are ignored without error,
            // and count reports how many entries were answered.
            foreach (JsonElement item in windowsEl.EnumerateArray().Take(32)) {
                string path = JsonStringProp(item, "path");
                string fileId = JsonStringProp(item, "fileId");
                // Per-window defaults match the GET route: lineStart 1 and 200 lines unless
                // lineEnd or lineCount is given.
                int lineStart = item.TryGetProperty("lineStart", out JsonElement lsv) && lsv.TryGetInt32(out int ls) ? Math.Max(1, ls) : 1;
                int lineEnd;
                if (item.TryGetProperty("lineEnd", out JsonElement lev) && lev.TryGetInt32(out int le)) {
                    lineEnd = Math.Max(lineStart, le);
                } else {
                    int lineCount = item.TryGetProperty("lineCount", out JsonElement lcv) && lcv.TryGetInt32(out int lc) ? Math.Max(1, lc) : 200;
                    lineEnd = lineStart + lineCount - 1;
                }
                // A blank path gives an error entry for that window and the batch continues.
                if (string.IsNullOrWhiteSpace(path)) {
                    windows.Add(new { ok = false, fileId, path, error = "path required" });
                    continue;
                }
                // Only a missing file is caught per window; any other exception ends the whole
                // batch with 500. fileId is echoed back unchanged.
                try {
                    windows.Add(new { ok = true, fileId, path = Path.GetFullPath(path), window = BuildFileWindowPayload(path, lineStart, lineEnd) });
                } catch (FileNotFoundException fex) {
                    windows.Add(new { ok = false, fileId, path = fex.FileName ?? path, error = fex.Message });
                }
            }
            Json(ctx.Response, 200, new { ok = true, count = windows.Count, windows });
        } catch (JsonException jex) {
            Json(ctx.Response, 400, new { ok = false, error = "body JSON parse failed: " + jex.Message });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    // ------------------------------------------------------------
    // PATCH /api/chua/file-edits
    //   { "path": ..., "expectedEpoch": n, "edits": [ { "lineStart": a, "lineEnd": b, "text": "..." } ] }
    //
    // Replaces one line range of the file. The new content is streamed into
    // a sibling tmp file and moved over the original; the file epoch is then
    // bumped and the line index invalidated.
    // ------------------------------------------------------------
    private static void HandleFileEditsPatch(KebabHttp.HTTPCtx ctx)
    {
        try {
            if (ctx.Request.Body == null || ctx.Request.Body.Length == 0) {
                Json(ctx.Response, 400, new { ok = false, error = "body required" });
                return;
            }
            // The 1 MB cap is checked on the raw body before decoding and parsing.
            if (ctx.Request.Body.Length > MaxEditBodyBytes) {
                Json(ctx.Response, 413, new { ok = false, error = "edit body exceeds 1 MB" });
                return;
            }
            string raw = Encoding.UTF8.GetString(ctx.Request.Body);
            JsonElement body = JsonSerializer.Deserialize<JsonElement>(raw);
            string path = JsonStringProp(body, "path");
            if (string.IsNullOrWhiteSpace(path)) {
                Json(ctx.Response, 400, new { ok = false, error = "body.path required" });
                return;
            }
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) {
                Json(ctx.Response, 404, new { ok = false, error = "file not found", path });
                return;
            }
            // Everything from the epoch check to the epoch bump runs under this per-path lock, so
            // no other file-edit on this path can change the file between check and rewrite.
            lock (FileEditLocks.GetOrAdd(path, _ => new object())) {
                // Without expectedEpoch the current value is used, so the check always passes.
                // Example: a client that read fileEpoch 3 while another edit moved it to 4 gets
                // 409 with both numbers.
                long expectedEpoch = body.TryGetProperty("expectedEpoch", out JsonElement eev) && eev.TryGetInt64(out long ee)
                    ? ee
                    : CurrentFileEpoch(path);
                long currentEpoch = CurrentFileEpoch(path);
                if (expectedEpoch != currentEpoch) {
                    Json(ctx.Response, 409, new { ok = false, error = "edit epoch mismatch", path, expectedEpoch, currentEpoch });
                    return;
                }
                // Exactly one edit object is required; an empty array or two edits both get 400.
                if (!body.TryGetProperty("edits", out JsonElement editsEl)
                    || editsEl.ValueKind != JsonValueKind.Array
                    || editsEl.GetArrayLength() != 1) {
                    Json(ctx.Response, 400, new { ok = false, error = "body.edits must contain exactly one line-range edit in this phase" });
                    return;
                }
                JsonElement edit = editsEl.EnumerateArray().First();
                // A missing or non-integer lineStart becomes 0 and is rejected below; lineEnd
                // defaults to lineStart and is raised to it when lower.
                int lineStart = edit.TryGetProperty("lineStart", out JsonElement lsv) && lsv.TryGetInt32(out int ls) ? Math.Max(1, ls) : 0;
                int lineEnd = edit.TryGetProperty("lineEnd", out JsonElement lev) && lev.TryGetInt32(out int le) ? Math.Max(lineStart, le) : lineStart;
                string text = JsonStringProp(edit, "text");
                if (lineStart <= 0 || lineEnd < lineStart) {
                    Json(ctx.Response, 400, new { ok = false, error = "edit lineStart/lineEnd invalid" });
                    return;
                }

                // The index is rebuilt if the file changed since it was cached, then scanned far
                // enough that the start of the line after lineEnd is known when it exists.
                ChuaFileLineIndex index = GetFileLineIndex(path, out _);
                var scan = EnsureIndexedThroughLine(index, lineEnd + 1);
                List<long> lineStarts;
                long fileLength;
                lock (index) {
                    lineStarts = index.LineStarts.ToList();
                    fileLength = index.Length;
                }
                // 416 means the file has fewer lines than lineStart, as far as the index reaches.
                if (lineStarts.Count < lineStart) {
                    Json(ctx.Response, 416, new { ok = false, error = "lineStart outside indexed file", lineStart, indexedThroughLine = lineStarts.Count });
                    return;
                }
                long byteStart = lineStarts[lineStart - 1];
                long byteEnd = lineStarts.Count > lineEnd ? lineStarts[lineEnd] : fileLength;
                // Appended endings follow the file's first line ending, so inserted lines match
                // CRLF or LF files.
                string lineEnding = ReadLineEndingHint(path);
                string replacement = text;
                if (!string.IsNullOrEmpty(replacement) && !replacement.EndsWith("\n", StringComparison.Ordinal) && byteEnd < fileLength) {
                    replacement += lineEnding;
                }
                byte[] replacementBytes = Encoding.UTF8.GetBytes(replacement);
                // The tmp file sits next to the target, so File.Move replaces the file within one
                // directory.
                string tmp = path + ".chuade-edit.tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Prefix, replacement and suffix are copied in order, and both streams are closed
                // before the move replaces the original.
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, FileIndexChunkBytes, FileOptions.SequentialScan)) {
                    using (FileStream output = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                        FileShare.None, FileIndexChunkBytes, FileOptions.SequentialScan)) {
                        CopyBytes(input, output, 0, byteStart);
                        output.Write(replacementBytes, 0, replacementBytes.Length);
                        CopyBytes(input, output, byteEnd, fileLength - byteEnd);
                    }
                }
                // Overwrite mode swaps the rewritten file in over the original.
                File.Move(tmp, path, true);
                FileInfo info = new FileInfo(path);
                // The epoch is bumped only after the new content is in place, and the line index
                // is dropped with it so later windows see the new offsets.
                long nextEpoch = BumpFileEpochAndInvalidate(path);
                Json(ctx.Response, 200, new {
                    ok = true,
                    path,
                    fileEpoch = nextEpoch,
                    previousEpoch = currentEpoch,
                    sizeBytes = info.Length,
                    modifiedUtc = info.LastWriteTimeUtc.ToString("O"),
                    range = new { lineStart, lineEnd, byteStart, byteEnd },
                    applied = new { lineStart, lineEnd, insertedBytes = replacementBytes.Length, removedBytes = byteEnd - byteStart },
                    indexScan = new { scannedBytes = scan.scannedBytes, scanMs = Math.Round(scan.scanMs, 1) }
                });
            }
        } catch (JsonException jex) {
            Json(ctx.Response, 400, new { ok = false, error = "body JSON parse failed: " + jex.Message });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Copies up to length bytes from start and stops early if the input ends; a zero or negative
    /// length copies nothing.
    /// </summary>
    private static void CopyBytes(FileStream input, FileStream output, long start, long length)
    {
        if (length <= 0) {
            return;
        }
        // Seeking on every call lets the second copy jump past the replaced span to byteEnd.
        input.Seek(start, SeekOrigin.Begin);
        byte[] buffer = new byte[FileIndexChunkBytes];
        long remaining = length;
        while (remaining > 0) {
            int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read <= 0) {
                break;
            }
            output.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    // ------------------------------------------------------------
    // POST /api/chua/context-window
    //   { "path": "owner.txt", "lineStart": 1, "lineEnd": 200, "compact": false,
    //     "lineOverscan": 20, "maxVisibleFiles": 24, "visibleFiles": [...] }
    //
    // Groups the owner window's links by target file. Visible files are
    // returned in files[]; the rest are counted as continuation lanes and,
    // unless compact, listed in lanes[].
    // ------------------------------------------------------------
    private static void HandleContextWindowPost(KebabHttp.HTTPCtx ctx)
    {
        try {
            if (ctx.Request.Body == null || ctx.Request.Body.Length == 0) {
                Json(ctx.Response, 400, new { ok = false, error = "body required" });
                return;
            }
            string raw = Encoding.UTF8.GetString(ctx.Request.Body);
            JsonElement body = JsonSerializer.Deserialize<JsonElement>(raw);
            string owner = JsonStringProp(body, "path");
            if (string.IsNullOrWhiteSpace(owner)) {
                Json(ctx.Response, 400, new { ok = false, error = "body.path required" });
                return;
            }
            owner = Path.GetFullPath(owner);
            // Defaults: lineStart 1 and lineEnd lineStart + 200, so 201 lines; overscan is clamped
            // to 0-1000 with default 20, and maxVisibleFiles to 0-1000 with default 24.
            int lineStart = body.TryGetProperty("lineStart", out JsonElement lsv) && lsv.TryGetInt32(out int ls) ? Math.Max(1, ls) : 1;
            int lineEnd = body.TryGetProperty("lineEnd", out JsonElement lev) && lev.TryGetInt32(out int le) ? Math.Max(lineStart, le) : lineStart + 200;
            int lineOverscan = body.TryGetProperty("lineOverscan", out JsonElement loVal) && loVal.TryGetInt32(out int lo)
                ? Math.Max(0, Math.Min(lo, 1000))
                : 20;
            int maxVisibleFiles = body.TryGetProperty("maxVisibleFiles", out JsonElement mvf) && mvf.TryGetInt32(out int mf)
                ? Math.Max(0, Math.Min(mf, 1000))
                : 24;
            bool compact = JsonBoolProp(body, "compact");
            HashSet<string> visibleFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (body.TryGetProperty("visibleFiles", out JsonElement visEl) && visEl.ValueKind == JsonValueKind.Array) {
                foreach (JsonElement item in visEl.EnumerateArray()) {
                    if (item.ValueKind == JsonValueKind.String) {
                        string value = item.GetString() ?? "";
                        if (!string.IsNullOrWhiteSpace(value)) {
                            visibleFiles.Add(value);
                        }
                    }
                }
            }
            // A missing sidecar gives an empty index, so the reply lists no files instead of
            // failing.
            ChuaRouteIndex index = LoadRouteIndex(owner, out bool cacheHit, out double loadMs);
            List<ChuaLinkRecord> selected = SelectLinksInOwnerWindow(index, lineStart, lineEnd);
            List<IGrouping<string, ChuaLinkRecord>> fileGroups = selected
                .GroupBy(link => link.File ?? "", StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Min(link => Math.Max(1, link.OwnerLineStart)))
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no visibleFiles, the first maxVisibleFiles groups load. With a set, a group
            // loads when its key or its resolved absolute path is in it, and maxVisibleFiles no
            // longer applies: owner /p/a.txt and visibleFiles ["/p/b.txt"] load group "b.txt".
            bool ShouldLoad(string rel, int ordinal)
            {
                if (visibleFiles.Count == 0) {
                    return ordinal < maxVisibleFiles;
                }
                return visibleFiles.Contains(rel)
                    || (!string.IsNullOrWhiteSpace(ResolveTargetPath(owner, rel)) && visibleFiles.Contains(ResolveTargetPath(owner, rel)));
            }

            var files = new List<object>();
            var lanes = new List<object>();
            int continuationLaneCount = 0;
            int fileOrdinal = 0;
            foreach (IGrouping<string, ChuaLinkRecord> group in fileGroups) {
                string rel = group.Key;
                string abs = ResolveTargetPath(owner, rel);
                // The target span uses the smallest positive TargetLineStart, default 1, and the
                // largest positive TargetLineEnd, defaulting to that minimum.
                int targetLineMin = group.Where(link => link.TargetLineStart > 0).Select(link => link.TargetLineStart).DefaultIfEmpty(1).Min();
                int targetLineMax = group.Where(link => link.TargetLineEnd > 0).Select(link => link.TargetLineEnd).DefaultIfEmpty(targetLineMin).Max();
                if (ShouldLoad(rel, fileOrdinal)) {
                    long bytes = 0;
                    bool exists = false;
                    try {
                        FileInfo fi = new FileInfo(abs);
                        exists = fi.Exists;
                        bytes = exists ? fi.Length : 0;
                    } catch {
                    }
                    files.Add(new {
                        key = rel,
                        path = abs,
                        exists,
                        sizeBytes = bytes,
                        linkCount = group.Count(),
                        visibleLineStart = Math.Max(1, targetLineMin - lineOverscan),
                        visibleLineEnd = Math.Max(targetLineMin, targetLineMax + lineOverscan),
                        rendered = true,
                        plugin = exists ? "line-index-pending" : "missing"
                    });
                } else {
                    // Groups not loaded are always counted; compact mode keeps the count but
                    // leaves out their lane entries.
                    continuationLaneCount++;
                    if (!compact) {
                        long bytes = 0;
                        bool exists = false;
                        try {
                            FileInfo fi = new FileInfo(abs);
                            exists = fi.Exists;
                            bytes = exists ? fi.Length : 0;
                        } catch {
                        }
                        lanes.Add(new {
                            key = rel,
                            path = abs,
                            exists,
                            sizeBytes = bytes,
                            linkCount = group.Count(),
                            renderMode = "bottom",
                            rendered = false,
                            plugin = "continuation-bottom"
                        });
                    }
                }
                // The ordinal advances for every group, loaded or not, so it is the group's
                // position in fileGroups.
                fileOrdinal++;
            }
            Json(ctx.Response, 200, new {
                ok = true,
                compact,
                owner,
                calledSidecar = SidecarPath(owner),
                lineStart,
                lineEnd,
                linkCount = selected.Count,
                fileCount = fileGroups.Count,
                loadedFileCount = files.Count,
                continuationLaneCount,
                files,
                lanes,
                watch = new {
                    sidecarLinkCount = index.Links.Count,
                    sidecarTargetCount = index.TargetCounts.Count,
                    indexCacheHit = cacheHit,
                    dbCacheHit = index.PersistedCacheHit,
                    loadMs = Math.Round(loadMs, 1),
                    sidecarMtimeUtc = index.SidecarMtimeUtc == default ? null : index.SidecarMtimeUtc.ToString("O")
                }
            });
        } catch (JsonException jex) {
            Json(ctx.Response, 400, new { ok = false, error = "body JSON parse failed: " + jex.Message });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    private static void HandleRelationWindowGet(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }
        try {
            string sidecar = SidecarPath(owner);
            // Without a sidecar the reply is 200 with map false and empty lists rather than an
            // error.
            if (!File.Exists(sidecar)) {
                Json(ctx.Response, 200, new {
                    ok = true,
                    path = owner,
                    calledSidecar = sidecar,
                    map = false,
                    lineStart = 1,
                    lineEnd = 1,
                    allLinkCount = 0,
                    linkCount = 0,
                    targetsComplete = true,
                    lines = Array.Empty<object>(),
                    links = Array.Empty<object>()
                });
                return;
            }
            // Defaults: lineEnd lineStart + 200, limit 20000 clamped to 0-100000, and targetLimit
            // 1000 clamped to 0-10000; a limit of 0 returns no routes.
            int lineStart = int.TryParse(KebabHttp.QueryGet(ctx, "lineStart"), out int ls) ? Math.Max(1, ls) : 1;
            int lineEnd = int.TryParse(KebabHttp.QueryGet(ctx, "lineEnd"), out int le) ? Math.Max(lineStart, le) : lineStart + 200;
            int limit = int.TryParse(KebabHttp.QueryGet(ctx, "limit"), out int lim) ? Math.Max(0, Math.Min(lim, 100000)) : 20000;
            int routeOffset = int.TryParse(KebabHttp.QueryGet(ctx, "routeOffset"), out int ro) ? Math.Max(0, ro) : 0;
            int targetLimit = int.TryParse(KebabHttp.QueryGet(ctx, "targetLimit"), out int tl) ? Math.Max(0, Math.Min(tl, 10000)) : 1000;
            bool compact = string.Equals(KebabHttp.QueryGet(ctx, "compact"), "1", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(KebabHttp.QueryGet(ctx, "compact"), "true", StringComparison.OrdinalIgnoreCase);

            ChuaRouteIndex index = LoadRouteIndex(owner, out bool cacheHit, out double loadMs);
            List<ChuaLinkRecord> selectedAll = SelectLinksInOwnerWindow(index, lineStart, lineEnd);
            // An offset past the end is pulled back to the total, which gives an empty page.
            if (routeOffset > selectedAll.Count) {
                routeOffset = selectedAll.Count;
            }
            List<ChuaLinkRecord> selected = selectedAll.Skip(routeOffset).Take(limit).ToList();
            // Groups span the whole window, not just the page, so per-target counts include links
            // outside the returned page.
            List<IGrouping<string, ChuaLinkRecord>> selectedGroupsAll = selectedAll
                .GroupBy(link => link.File ?? "", StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Distinct targets of the page in order of first appearance, cut to targetLimit.
            // Example: page targets c, a, b with targetLimit 2 keep {c, a}.
            HashSet<string> returnedTargetKeys = selected
                .Select(link => link.File ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(targetLimit)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Counts the distinct targets of the page before the cut, which is 3 in that example.
            int completeTargetCount = selected
                .Select(link => link.File ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            // Filtered from the name-sorted window groups, so the example returns [a, c].
            List<IGrouping<string, ChuaLinkRecord>> selectedGroups = selectedGroupsAll
                .Where(group => returnedTargetKeys.Contains(group.Key))
                .Take(targetLimit)
                .ToList();
            bool routeComplete = routeOffset + selected.Count >= selectedAll.Count;
            // In the example 2 groups against 3 page targets gives targetComplete false.
            bool targetComplete = selectedGroups.Count == completeTargetCount;
            object? splitHint = BuildRelationSplitHint(selectedAll, lineStart, lineEnd, limit, routeOffset, selected.Count, routeComplete, targetComplete);

            // Compact rows are arrays in relationFields order; targetOrdinal indexes targetKeys
            // and is -1 when the link's target was cut by targetLimit.
            if (compact) {
                string[] targetKeys = selectedGroups.Select(group => group.Key).ToArray();
                Dictionary<string, int> targetOrdinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < targetKeys.Length; i++) {
                    targetOrdinals[targetKeys[i]] = i;
                }
                Json(ctx.Response, 200, new {
                    ok = true,
                    compact = true,
                    path = owner,
                    calledSidecar = sidecar,
                    map = true,
                    sidecarSizeBytes = index.SidecarLength,
                    lineStart,
                    lineEnd,
                    limit,
                    routeOffset,
                    targetLimit,
                    allLinkCount = selectedAll.Count,
                    linkCount = selected.Count,
                    continuationLinkCount = selectedGroupsAll.Count,
                    completeTargetCount = selectedGroups.Count,
                    complete = routeComplete && targetComplete,
                    routeComplete,
                    targetsComplete = targetComplete,
                    targetKeys,
                    targetReturnCounts = selectedGroups.Select(group => group.Count()).ToArray(),
                    relations = selected.Select(link => {
                        int targetOrdinal = targetOrdinals.TryGetValue(link.File, out int found) ? found : -1;
                        return new object[] {
                            link.LinkIdx,
                            targetOrdinal,
                            link.OwnerLineStart,
                            link.OwnerLineEnd,
                            link.OwnerColStart,
                            link.OwnerColEnd,
                            link.TargetLineStart,
                            link.TargetLineEnd,
                            link.TargetColStart,
                            link.TargetColEnd
                        };
                    }).ToArray(),
                    relationFields = new[] { "linkIdx", "targetOrdinal", "ownerLineSt", "ownerLineEnd", "ownerColSt", "ownerColEnd", "targetLineSt", "targetLineEnd", "targetColSt", "targetColEnd" },
                    split = splitHint,
                    watch = new {
                        sidecarLinkCount = index.Links.Count,
                        sidecarTargetCount = index.TargetCounts.Count,
                        indexCacheHit = cacheHit,
                        dbCacheHit = index.PersistedCacheHit,
                        loadMs = Math.Round(loadMs, 1),
                        sidecarMtimeUtc = index.SidecarMtimeUtc.ToString("O")
                    }
                });
                return;
            }

            // Existence and size of each returned target are read from disk; a path that cannot be
            // inspected reports exists false and size 0.
            var continuations = selectedGroups.Select(group => {
                string rel = group.Key;
                string abs = ResolveTargetPath(owner, rel);
                long bytes = 0;
                bool exists = false;
                try {
                    FileInfo fi = new FileInfo(abs);
                    exists = fi.Exists;
                    bytes = exists ? fi.Length : 0;
                } catch {
                }
                return new {
                    key = rel,
                    path = abs,
                    exists,
                    sizeBytes = bytes,
                    linkCount = group.Count()
                };
            }).ToArray();
            // Ids are "rel-" plus LinkIdx, so they stay stable across pages of the same sidecar.
            var links = selected.Select(link => new {
                id = "rel-" + link.LinkIdx.ToString(),
                linkIdx = link.LinkIdx,
                key = link.File,
                reason = link.Reason,
                owner = new { lineStart = link.OwnerLineStart, lineEnd = link.OwnerLineEnd, colStart = link.OwnerColStart, colEnd = link.OwnerColEnd, linkedWords = link.LinkedWords },
                target = new { lineStart = link.TargetLineStart, lineEnd = link.TargetLineEnd, colStart = link.TargetColStart, colEnd = link.TargetColEnd }
            }).ToArray();
            Json(ctx.Response, 200, new {
                ok = true,
                path = owner,
                calledSidecar = sidecar,
                map = true,
                sidecarSizeBytes = index.SidecarLength,
                lineStart,
                lineEnd,
                limit,
                routeOffset,
                targetLimit,
                allLinkCount = selectedAll.Count,
                linkCount = links.Length,
                continuationLinkCount = selectedGroupsAll.Count,
                completeTargetCount = continuations.Length,
                complete = routeComplete && targetComplete,
                routeComplete,
                targetsComplete = targetComplete,
                links,
                continuations,
                split = splitHint,
                watch = new {
                    sidecarLinkCount = index.Links.Count,
                    sidecarTargetCount = index.TargetCounts.Count,
                    indexCacheHit = cacheHit,
                    dbCacheHit = index.PersistedCacheHit,
                    loadMs = Math.Round(loadMs, 1),
                    sidecarMtimeUtc = index.SidecarMtimeUtc.ToString("O")
                }
            });
        } catch (JsonException jex) {
            // JSON errors from parsing the sidecar inside LoadRouteIndex arrive here and answer
            // 422.
            Json(ctx.Response, 422, new { ok = false, error = "sidecar JSON parse failed: " + jex.Message });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    private static void HandleRouteWindowGet(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }
        try {
            string sidecar = SidecarPath(owner);
            if (!File.Exists(sidecar)) {
                Json(ctx.Response, 200, new {
                    ok = true,
                    path = owner,
                    calledSidecar = sidecar,
                    map = false,
                    headers = Array.Empty<object>(),
                    routes = Array.Empty<object>(),
                    watch = new {
                        sidecarLinkCount = 0,
                        sidecarTargetCount = 0,
                        indexCacheHit = false,
                        dbCacheHit = false,
                        loadMs = 0.0
                    }
                });
                return;
            }
            int lineStart = int.TryParse(KebabHttp.QueryGet(ctx, "lineStart"), out int ls) ? Math.Max(1, ls) : 1;
            int lineEnd = int.TryParse(KebabHttp.QueryGet(ctx, "lineEnd"), out int le) ? Math.Max(lineStart, le) : lineStart + 200;
            // maxRoutes defaults to 800 and is clamped to 1-5000; targetLimit defaults to 1000 and
            // is clamped to 1-1000.
            int maxRoutes = int.TryParse(KebabHttp.QueryGet(ctx, "maxRoutes"), out int mr) ? Math.Max(1, Math.Min(mr, MaxWindowLines)) : 800;
            int routeOffset = int.TryParse(KebabHttp.QueryGet(ctx, "routeOffset"), out int ro) ? Math.Max(0, ro) : 0;
            int targetLimit = int.TryParse(KebabHttp.QueryGet(ctx, "targetLimit"), out int tl) ? Math.Max(1, Math.Min(tl, 1000)) : 1000;
            bool compact = string.Equals(KebabHttp.QueryGet(ctx, "compact"), "1", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(KebabHttp.QueryGet(ctx, "compact"), "true", StringComparison.OrdinalIgnoreCase);

            ChuaRouteIndex index = LoadRouteIndex(owner, out bool cacheHit, out double loadMs);
            string ownerDir = Path.GetDirectoryName(owner) ?? "";
            List<ChuaLinkRecord> selectedAll = SelectLinksInOwnerWindow(index, lineStart, lineEnd);
            if (routeOffset > selectedAll.Count) {
                routeOffset = selectedAll.Count;
            }

            // Walks links from the offset, skipping a link whose target would be new once
            // targetLimit targets are held, and stops at maxRoutes. With targetLimit 1 and targets
            // a, b, a, the first and third links are taken and b is skipped.
            HashSet<string> selectedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<ChuaLinkRecord> selected = new List<ChuaLinkRecord>();
            foreach (ChuaLinkRecord link in selectedAll.Skip(routeOffset)) {
                string target = link.File ?? "";
                bool alreadyIncluded = selectedTargets.Contains(target);
                if (!alreadyIncluded && selectedTargets.Count >= targetLimit) {
                    continue;
                }
                if (!alreadyIncluded) {
                    selectedTargets.Add(target);
                }
                selected.Add(link);
                if (selected.Count >= maxRoutes) {
                    break;
                }
            }
            // Compares offset plus the number taken to the window total, so links skipped for the
            // target cap count as not yet returned; in the a, b, a example 0 + 2 < 3 gives false.
            bool routeComplete = routeOffset + selected.Count >= selectedAll.Count;
            // Counts distinct targets over the whole window, whatever the offset, against
            // targetLimit.
            bool targetComplete = selectedAll
                .Select(link => link.File ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() <= targetLimit;
            object? splitHint = BuildRelationSplitHint(selectedAll, lineStart, lineEnd, maxRoutes, routeOffset, selected.Count, routeComplete, targetComplete);
            // Same resolution as ResolveTargetPath, with the owner directory computed once for all
            // lanes.
            string ResolveTarget(string rel) {
                if (string.IsNullOrWhiteSpace(rel)) {
                    return "";
                }
                try {
                    return Path.IsPathRooted(rel) ? Path.GetFullPath(rel) : Path.GetFullPath(Path.Combine(ownerDir, rel));
                } catch {
                    return "";
                }
            }
            // Lanes are sorted by name; linkCount counts only returned routes, unlike
            // relation-window, whose counts span the whole window.
            var laneItems = selectedTargets.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).Select(rel => {
                string abs = ResolveTarget(rel);
                long bytes = 0;
                bool exists = false;
                try {
                    FileInfo fi = new FileInfo(abs);
                    exists = fi.Exists;
                    bytes = exists ? fi.Length : 0;
                } catch {
                }
                return new {
                    file = rel,
                    path = abs,
                    exists,
                    sizeBytes = bytes,
                    linkCount = selected.Count(link => string.Equals(link.File, rel, StringComparison.OrdinalIgnoreCase))
                };
            }).ToArray();

            // Ordinals come from the same name-sorted targets used for headers, so a route's
            // targetOrdinal indexes targetKeys.
            if (compact) {
                string[] targetKeys = selectedTargets.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray();
                Dictionary<string, int> targetOrdinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < targetKeys.Length; i++) {
                    targetOrdinals[targetKeys[i]] = i;
                }
                Json(ctx.Response, 200, new {
                    ok = true,
                    compact = true,
                    path = owner,
                    calledSidecar = sidecar,
                    map = true,
                    sidecarSizeBytes = index.SidecarLength,
                    lineStart,
                    lineEnd,
                    maxRoutes,
                    routeOffset,
                    targetLimit,
                    allRouteCount = selectedAll.Count,
                    routeCount = selected.Count,
                    complete = routeComplete && targetComplete,
                    routeComplete,
                    targetsComplete = targetComplete,
                    targetKeys,
                    routes = selected.Select(link => {
                        int targetOrdinal = targetOrdinals.TryGetValue(link.File, out int found) ? found : -1;
                        return new object[] {
                            link.LinkIdx,
                            targetOrdinal,
                            link.OwnerLineStart,
                            link.OwnerLineEnd,
                            link.OwnerColStart,
                            link.OwnerColEnd,
                            link.TargetLineStart,
                            link.TargetLineEnd,
                            link.TargetColStart,
                            link.TargetColEnd
                        };
                    }).ToArray(),
                    routeFields = new[] { "linkIdx", "targetOrdinal", "ownerLineSt", "ownerLineEnd", "ownerColSt", "ownerColEnd", "targetLineSt", "targetLineEnd", "targetColSt", "targetColEnd" },
                    split = splitHint,
                    watch = new {
                        sidecarLinkCount = index.Links.Count,
                        sidecarTargetCount = index.TargetCounts.Count,
                        indexCacheHit = cacheHit,
                        dbCacheHit = index.PersistedCacheHit,
                        loadMs = Math.Round(loadMs, 1),
                        sidecarMtimeUtc = index.SidecarMtimeUtc.ToString("O")
                    }
                });
                return;
            }

            var headers = laneItems.ToArray();
            // Ids are "rw-" plus LinkIdx, distinct from the "rel-" ids of relation-window.
            var routes = selected.Select(link => new {
                id = "rw-" + link.LinkIdx.ToString(),
                linkIdx = link.LinkIdx,
                key = link.File,
                reason = link.Reason,
                owner = new { lineStart = link.OwnerLineStart, lineEnd = link.OwnerLineEnd, colStart = link.OwnerColStart, colEnd = link.OwnerColEnd, linkedWords = link.LinkedWords },
                target = new { lineStart = link.TargetLineStart, lineEnd = link.TargetLineEnd, colStart = link.TargetColStart, colEnd = link.TargetColEnd }
            }).ToArray();
            Json(ctx.Response, 200, new {
                ok = true,
                path = owner,
                calledSidecar = sidecar,
                map = true,
                sidecarSizeBytes = index.SidecarLength,
                lineStart,
                lineEnd,
                maxRoutes,
                routeOffset,
                targetLimit,
                allRouteCount = selectedAll.Count,
                routeCount = routes.Length,
                complete = routeComplete && targetComplete,
                routeComplete,
                targetsComplete = targetComplete,
                routes,
                headers,
                split = splitHint,
                watch = new {
                    sidecarLinkCount = index.Links.Count,
                    sidecarTargetCount = index.TargetCounts.Count,
                    indexCacheHit = cacheHit,
                    dbCacheHit = index.PersistedCacheHit,
                    loadMs = Math.Round(loadMs, 1),
                    sidecarMtimeUtc = index.SidecarMtimeUtc.ToString("O")
                }
            });
        } catch (JsonException jex) {
            Json(ctx.Response, 422, new { ok = false, error = "sidecar JSON parse failed: " + jex.Message });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    private static void HandleAnchorsGet(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }
        try {
            bool ownerExists = File.Exists(owner);
            string sidecar = SidecarPath(owner);
            bool sidecarExists = File.Exists(sidecar);
            // A missing owner or sidecar is not an error; the reply is 200 with no anchors.
            if (!ownerExists || !sidecarExists) {
                Json(ctx.Response, 200, new {
                    ok = true,
                    path = owner,
                    ownerExists,
                    sidecarPath = sidecar,
                    sidecarExists,
                    anchors = Array.Empty<object>()
                });
                return;
            }

            // The whole owner is loaded as bytes, and matching compares the UTF-8 bytes of
            // linkedwords exactly, case and all.
            byte[] ownerBytes = File.ReadAllBytes(owner);
            JsonElement root;
            try {
                string raw = File.ReadAllText(sidecar);
                root = JsonSerializer.Deserialize<JsonElement>(raw);
            } catch (JsonException jex) {
                Json(ctx.Response, 422, new { ok = false, error = "sidecar JSON parse failed: " + jex.Message });
                return;
            }
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("links", out JsonElement linksArr)
                || linksArr.ValueKind != JsonValueKind.Array) {
                Json(ctx.Response, 200, new {
                    ok = true,
                    path = owner,
                    sidecarExists = true,
                    anchors = Array.Empty<object>()
                });
                return;
            }

            var anchors = new List<object>();
            List<int> newlinePositions = new List<int> { -1 };
            for (int i = 0; i < ownerBytes.Length; i++) {
                if (ownerBytes[i] == (byte)'\n') {
                    newlinePositions.Add(i);
                }
            }

            // anchorIdx advances for every entry, so linkIdx matches the entry's position in the
            // links array.
            int anchorIdx = 0;
            foreach (JsonElement entry in linksArr.EnumerateArray()) {
                string? needle = entry.TryGetProperty("linkedwords", out JsonElement lwEl)
                    && lwEl.ValueKind == JsonValueKind.String
                    ? lwEl.GetString()
                    : null;
                string? context = entry.TryGetProperty("context", out JsonElement ctxEl)
                    && ctxEl.ValueKind == JsonValueKind.String
                    ? ctxEl.GetString()
                    : null;

                // Entries without linkedwords are reported unlocated with a reason rather than
                // skipped, keeping one anchor per link.
                if (string.IsNullOrEmpty(needle)) {
                    anchors.Add(new { linkIdx = anchorIdx, located = false, reason = "link missing linkedwords" });
                    anchorIdx++;
                    continue;
                }

                byte[] needleBytes = Encoding.UTF8.GetBytes(needle);
                List<int> hits = FindAll(ownerBytes, needleBytes);
                if (hits.Count == 0) {
                    anchors.Add(new { linkIdx = anchorIdx, located = false, reason = "linkedwords not present in owner" });
                    anchorIdx++;
                    continue;
                }

                // One hit is unique; several hits without context take the first as not unique;
                // otherwise each hit is scored by the longest common byte run between context and
                // 256 bytes either side of the hit.
                int chosenByte;
                bool unique;
                if (hits.Count == 1) {
                    chosenByte = hits[0];
                    unique = true;
                } else if (string.IsNullOrEmpty(context)) {
                    chosenByte = hits[0];
                    unique = false;
                } else {
                    // Each hit's score costs its window length times the context length, and the
                    // second loop below scores every other hit again.
                    byte[] ctxBytes = Encoding.UTF8.GetBytes(context);
                    int bestScore = -1;
                    int bestPos = hits[0];
                    foreach (int hit in hits) {
                        int winStart = Math.Max(0, hit - 256);
                        int winEnd = Math.Min(ownerBytes.Length, hit + needleBytes.Length + 256);
                        int score = LongestCommonSubstringByteLen(ownerBytes, winStart, winEnd, ctxBytes);
                        if (score > bestScore) {
                            bestScore = score;
                            bestPos = hit;
                        }
                    }
                    chosenByte = bestPos;
                    // The runner-up score is the best among all hits except the chosen one.
                    int secondScore = -1;
                    foreach (int hit in hits) {
                        if (hit == chosenByte) continue;
                        int winStart = Math.Max(0, hit - 256);
                        int winEnd = Math.Min(ownerBytes.Length, hit + needleBytes.Length + 256);
                        int score = LongestCommonSubstringByteLen(ownerBytes, winStart, winEnd, ctxBytes);
                        if (score > secondScore) secondScore = score;
                    }
                    // Example: scores 40 and 12 choose the first hit as unique; a tie at 40 keeps
                    // the earlier hit, because only a strictly higher score replaces it, and marks
                    // it not unique.
                    unique = bestScore > secondScore;
                }

                // Lines come from the first and last byte of the match, so a match that crosses a
                // newline spans several lines.
                int lineSt = LineNumberAtByte(newlinePositions, chosenByte);
                int lineEnd = LineNumberAtByte(newlinePositions, chosenByte + needleBytes.Length - 1);
                anchors.Add(new {
                    linkIdx = anchorIdx,
                    located = true,
                    lineSt = lineSt,
                    lineEnd = lineEnd,
                    byteStart = chosenByte,
                    byteLen = needleBytes.Length,
                    unique = unique,
                    candidates = hits.Count
                });
                anchorIdx++;
            }

            Json(ctx.Response, 200, new {
                ok = true,
                path = owner,
                ownerFileSize = ownerBytes.Length,
                sidecarPath = sidecar,
                sidecarExists = true,
                anchors
            });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Returns every start offset, overlaps included: "aa" in "aaa" gives 0 and 1. An empty needle,
    /// or one longer than the haystack, gives no hits.
    /// </summary>
    private static List<int> FindAll(byte[] haystack, byte[] needle)
    {
        List<int> result = new List<int>();
        if (needle.Length == 0 || needle.Length > haystack.Length) return result;
        int stop = haystack.Length - needle.Length;
        for (int i = 0; i <= stop; i++) {
            if (haystack[i] != needle[0]) continue;
            bool match = true;
            for (int j = 1; j < needle.Length; j++) {
                if (haystack[i + j] != needle[j]) { match = false; break; }
            }
            if (match) result.Add(i);
        }
        return result;
    }

    /// <summary>
    /// Rolling two-row dynamic programme where curr[j] is the length of the common run ending at
    /// hay position i and ctx position j; "xabcy" against "zabc" gives 3.
    /// </summary>
    private static int LongestCommonSubstringByteLen(byte[] hay, int hayStart, int hayEnd, byte[] ctx)
    {
        int n = hayEnd - hayStart;
        int m = ctx.Length;
        if (n <= 0 || m <= 0) return 0;
        // Index 0 of each row stays 0, which starts a run at the first byte of ctx.
        int[] prev = new int[m + 1];
        int[] curr = new int[m + 1];
        int best = 0;
        for (int i = 1; i <= n; i++) {
            for (int j = 1; j <= m; j++) {
                if (hay[hayStart + i - 1] == ctx[j - 1]) {
                    curr[j] = prev[j - 1] + 1;
                    if (curr[j] > best) best = curr[j];
                } else {
                    curr[j] = 0;
                }
            }
            // After the swap, curr holds the row before last and is cleared so stale run lengths
            // cannot carry into the next row.
            int[] swap = prev; prev = curr; curr = swap;
            Array.Clear(curr, 0, curr.Length);
        }
        return best;
    }

    private static int LineNumberAtByte(List<int> newlinePositions, int byteOffset)
    {
        int lo = 0, hi = newlinePositions.Count - 1;
        while (lo < hi) {
            // Rounding mid up keeps the loop moving when lo + 1 == hi.
            int mid = (lo + hi + 1) / 2;
            if (newlinePositions[mid] <= byteOffset) lo = mid;
            else hi = mid - 1;
        }
        return lo + 1;
    }

    // ------------------------------------------------------------
    // GET /api/chua/lookup?path=<abs>&line=<n>&root=<path>
    //
    // Forward link primitive: read FILE's own sidecar and locate each
    // link's linkedwords in the owner; with <line>, keep only links whose
    // located owner span contains it. Optionally joins reverse-index
    // lookups against <root> (discovered from the owner when absent).
    // ------------------------------------------------------------
    private static void HandleLookupGet(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }
        // An absent or non-numeric line gives null, which means no line filter.
        int? lineFilter = ParseOptionalIntQuery(ctx, "line");
        string explicitRoot = KebabHttp.QueryGet(ctx, "root");

        // The result is already a serialized string, so status, content type and bytes are written
        // directly instead of through Json.
        var (status, body) = LookupResult(owner, lineFilter, explicitRoot);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Public so other code can build the same lookup reply without an HTTP context. Forward links
    /// come from the owner's own sidecar; reverse links and index stats are added only when a root
    /// is known, and any exception becomes a 500 body.
    /// </summary>
    public static (int status, string body) LookupResult(string? owner, int? lineFilter, string? explicitRoot)
    {
        try
        {
            if (string.IsNullOrEmpty(owner)) {
                return (400, JsonSerializer.Serialize(new { ok = false, error = "path required" }));
            }
            string ownerAbs;
            try { ownerAbs = Path.GetFullPath(owner); } catch {
                return (400, JsonSerializer.Serialize(new { ok = false, error = "invalid path" }));
            }

            // An explicit root is passed on as given, without normalizing.
            string? rootPath = !string.IsNullOrEmpty(explicitRoot)
                ? explicitRoot
                : ChuaReverseIndex.DiscoverRoot(ownerAbs);

            var forward = ReadForwardLinks(ownerAbs, lineFilter);
            var forwardResults = forward.Select(f => (object)new {
                linkIndex = f.LinkIndex,
                targetFile = f.TargetFile,
                targetLineSt = f.TargetLineSt,
                targetLineEnd = f.TargetLineEnd,
                linkedWords = f.LinkedWords,
                reason = f.Reason,
                sourceLineSt = f.SourceLineSt,
                sourceLineEnd = f.SourceLineEnd,
                found = f.Found,
                unique = f.Unique
            }).ToList();

            // Without a root, reverse is an empty list and index stays null.
            var reverseResults = string.IsNullOrEmpty(rootPath)
                ? new List<object>()
                : ChuaReverseIndex.LookupReverse(rootPath, ownerAbs, lineFilter)
                    .Select(r => (object)new {
                        sourcePath = r.SourcePath,
                        linkIndex = r.LinkIndex,
                        linkedWords = r.LinkedWords,
                        reason = r.Reason,
                        targetLineSt = r.TargetLineSt,
                        targetLineEnd = r.TargetLineEnd
                    })
                    .ToList();

            object? index = null;
            if (!string.IsNullOrEmpty(rootPath))
            {
                var entry = ChuaReverseIndex.GetStats(rootPath);
                index = new { sidecarCount = entry.SidecarCount, linkCount = entry.LinkCount, builtAtUtc = entry.BuiltAtUtc };
            }

            var payload = new { ok = true, ownerAbs, rootPath, lineFilter, forward = forwardResults, reverse = reverseResults, index };
            return (200, JsonSerializer.Serialize(payload));
        }
        catch (Exception ex)
        {
            return (500, JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
        }
    }

    private static void HandleWalkGet(KebabHttp.HTTPCtx ctx)
    {
        if (!RequirePathParam(ctx, out string owner)) {
            return;
        }
        int? lineFilter = ParseOptionalIntQuery(ctx, "line");
        // Defaults are depth 2 and 50 nodes; WalkResult clamps both.
        int depth = ParseOptionalIntQuery(ctx, "depth") ?? 2;
        int maxNodes = ParseOptionalIntQuery(ctx, "maxNodes") ?? 50;
        string direction = KebabHttp.QueryGet(ctx, "direction");
        string explicitRoot = KebabHttp.QueryGet(ctx, "root");

        var (status, body) = WalkResult(owner, lineFilter, depth, direction, maxNodes, explicitRoot);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.Write(bytes, 0, bytes.Length);
    }

    // ------------------------------------------------------------
    // GET /api/chua/cache/stats
    //
    // Surfaces the DbCache file path, size, entry count, dirty count and
    // last flush stamp. Always 200 OK with the inner ok flag unless the
    // stats read throws.
    // ------------------------------------------------------------
    private static void HandleCacheStatsGet(KebabHttp.HTTPCtx ctx)
    {
        try {
            // An empty LastFlushUtc is sent as null so clients see no flush rather than an empty
            // string.
            ChuaDbCache.StatsSnapshot s = ChuaDbCache.Stats;
            Json(ctx.Response, 200, new {
                ok = true,
                cache = new {
                    path        = s.Path,
                    exists      = s.Exists,
                    sizeBytes   = s.SizeBytes,
                    entryCount  = s.EntryCount,
                    dirtyCount  = s.DirtyCount,
                    lastFlushUtc = string.IsNullOrEmpty(s.LastFlushUtc) ? null : s.LastFlushUtc
                }
            });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    // ------------------------------------------------------------
    // POST /api/chua/cache/flush
    //
    // Forces an immediate drain of the write-behind queue and returns the
    // post-flush stats so the caller can confirm the disk side caught up.
    // ------------------------------------------------------------
    private static void HandleCacheFlushPost(KebabHttp.HTTPCtx ctx)
    {
        try {
            // The flush runs before the stats snapshot, so the reply reflects the state after the
            // drain.
            ChuaDbCache.FlushNow();
            ChuaDbCache.StatsSnapshot s = ChuaDbCache.Stats;
            Json(ctx.Response, 200, new {
                ok = true,
                flushed = true,
                cache = new {
                    path        = s.Path,
                    exists      = s.Exists,
                    sizeBytes   = s.SizeBytes,
                    entryCount  = s.EntryCount
                }
            });
        } catch (Exception ex) {
            Json(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Breadth-first walk over forward and/or reverse links that formats the
    /// walk JSON.
    /// </summary>
    public static (int status, string body) WalkResult(string? owner, int? lineFilter, int depth, string? direction, int maxNodes, string? explicitRoot)
    {
        // Clamps depth to 1-5 and maxNodes to 1-200. An empty direction means both; any value
        // other than forward, reverse or both disables both, leaving only the origin node.
        if (string.IsNullOrEmpty(owner)) {
            return (400, JsonSerializer.Serialize(new { ok = false, error = "path required" }));
        }
        if (depth < 1) { depth = 1; }
        if (depth > 5) { depth = 5; }
        if (maxNodes < 1) { maxNodes = 1; }
        if (maxNodes > 200) { maxNodes = 200; }
        if (string.IsNullOrEmpty(direction)) { direction = "both"; }
        bool doForward = direction == "forward" || direction == "both";
        bool doReverse = direction == "reverse" || direction == "both";

        string originAbs;
        try { originAbs = Path.GetFullPath(owner); } catch {
            return (400, JsonSerializer.Serialize(new { ok = false, error = "invalid path" }));
        }
        string? rootPath = !string.IsNullOrEmpty(explicitRoot)
            ? explicitRoot
            : ChuaReverseIndex.DiscoverRoot(originAbs);

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nodes = new List<object>();
        var edges = new List<object>();
        var queue = new List<string>();

        queue.Add(originAbs);
        // Visited keys are lowercased and the set also ignores case, so paths differing only in
        // case count as one node.
        visited.Add(originAbs.ToLowerInvariant());
        nodes.Add(new { path = originAbs, atLine = lineFilter ?? 0, toLine = lineFilter ?? 0,
                        discoveryReason = "origin" });

        bool truncated = false;
        // Each pass handles one breadth-first level: queue holds the current level and next
        // collects the nodes found for the following one.
        for (int level = 0; level < depth && queue.Count > 0 && !truncated; level++) {
            var next = new List<string>();
            foreach (var current in queue) {
                if (nodes.Count >= maxNodes) { truncated = true; break; }
                // The line filter applies only to the origin; files reached later contribute all
                // their links.
                int? effLine = level == 0 ? lineFilter : null;

                if (doForward) {
                    var fwd = ReadForwardLinks(current, effLine);
                    foreach (var f in fwd) {
                        // Edges are recorded before the visited check, so links to already-seen
                        // files still appear and edges can outnumber nodes.
                        if (string.IsNullOrEmpty(f.TargetFile)) continue;
                        edges.Add(new {
                            from = current,
                            to = f.TargetFile,
                            linkedWords = f.LinkedWords,
                            reason = f.Reason,
                            direction = "forward"
                        });
                        // Forward targets are full paths from ReadForwardLinks, so one file
                        // reached by different relative spellings maps to one key.
                        string key = f.TargetFile.ToLowerInvariant();
                        if (visited.Contains(key)) continue;
                        visited.Add(key);
                        nodes.Add(new {
                            path = f.TargetFile, atLine = f.TargetLineSt, toLine = f.TargetLineEnd,
                            discoveryReason = "reached"
                        });
                        next.Add(f.TargetFile);
                        // Example with maxNodes 3: origin plus two new targets sets truncated,
                        // which ends this loop and all outer loops, even if no further node
                        // existed.
                        if (nodes.Count >= maxNodes) { truncated = true; break; }
                    }
                }
                if (truncated) break;

                // Reverse links need a root; without one the walk runs forward only, whatever the
                // direction.
                if (doReverse && !string.IsNullOrEmpty(rootPath)) {
                    var rev = ChuaReverseIndex.LookupReverse(rootPath, current, effLine);
                    foreach (var r in rev) {
                        edges.Add(new {
                            from = r.SourcePath,
                            to = current,
                            linkedWords = r.LinkedWords,
                            reason = r.Reason,
                            direction = "reverse"
                        });
                        // Reverse sources without a path still add an edge but no node.
                        string key = (r.SourcePath ?? "").ToLowerInvariant();
                        if (string.IsNullOrEmpty(key) || visited.Contains(key)) continue;
                        visited.Add(key);
                        nodes.Add(new { path = r.SourcePath, atLine = 0, toLine = 0, discoveryReason = "reached" });
                        next.Add(r.SourcePath);
                        if (nodes.Count >= maxNodes) { truncated = true; break; }
                    }
                }
            }
            // next becomes the queue of the following level; the walk ends at the depth limit or
            // when a level finds nothing new.
            queue = next;
        }

        var payload = new {
            ok = true,
            origin = new { path = originAbs, atLine = lineFilter },
            rootPath,
            nodes,
            edges,
            watch = new {
                depth,
                direction,
                nodeCount = nodes.Count,
                edgeCount = edges.Count,
                nodeCap = maxNodes,
                truncated
            }
        };
        return (200, JsonSerializer.Serialize(payload));
    }

    /// <summary>
    /// Scans FILE's own sidecar `links[]` and emits its forward links. Shared
    /// by /api/chua/lookup and /api/chua/walk.
    /// Each link's linkedwords is located in the owner file; when
    /// `lineFilter` is set, only links whose located owner span contains
    /// that line are kept, otherwise all links are emitted.
    /// </summary>
    private static List<ForwardLink> ReadForwardLinks(string ownerAbs, int? lineFilter)
    {
        // Returns an empty list when the owner or sidecar is missing or the sidecar is not valid
        // JSON, with the parse error swallowed, unlike LoadRouteIndex.
        var result = new List<ForwardLink>();
        if (!File.Exists(ownerAbs)) return result;
        string sidecar = SidecarPath(ownerAbs);
        if (!File.Exists(sidecar)) return result;

        JsonElement root;
        // Each call re-reads and re-parses the sidecar, so lookup and walk do not use
        // RouteIndexCache or ChuaDbCache.
        try {
            string raw = File.ReadAllText(sidecar);
            root = JsonSerializer.Deserialize<JsonElement>(raw);
        } catch {
            return result;
        }
        if (root.ValueKind != JsonValueKind.Object) return result;
        if (!root.TryGetProperty("links", out JsonElement linksArr)
            || linksArr.ValueKind != JsonValueKind.Array) {
            return result;
        }

        // The owner is read once, and its newline table serves every link's line numbers.
        byte[] ownerBytes = File.ReadAllBytes(ownerAbs);

        var newlinePositions = new List<int> { -1 };
        for (int i = 0; i < ownerBytes.Length; i++) {
            if (ownerBytes[i] == (byte)'\n') newlinePositions.Add(i);
        }

        string ownerDir = Path.GetDirectoryName(ownerAbs) ?? "";
        int linkIndex = 0;
        foreach (JsonElement entry in linksArr.EnumerateArray()) {
            // linkIndex advances for non-object entries too, so it matches the entry's position in
            // the links array.
            if (entry.ValueKind != JsonValueKind.Object) { linkIndex++; continue; }
            string? linkedWords = entry.TryGetProperty("linkedwords", out var lw) && lw.ValueKind == JsonValueKind.String
                ? lw.GetString() : null;
            string? reason = entry.TryGetProperty("reason", out var rs) && rs.ValueKind == JsonValueKind.String
                ? rs.GetString() : "";
            string? targetPath = entry.TryGetProperty("file", out var fp) && fp.ValueKind == JsonValueKind.String
                ? fp.GetString() : "";

            int targetSt = 0, targetEnd = 0;
            // "lineSt-End" must have digits before its dash: "7-9" gives 7-9, "7-x" gives 7-7, and
            // "7" without a dash leaves both at 0.
            if (entry.TryGetProperty("lineSt-End", out var rng) && rng.ValueKind == JsonValueKind.String) {
                string s = rng.GetString() ?? "";
                int dash = s.IndexOf('-');
                if (dash > 0 && int.TryParse(s.Substring(0, dash), out int a)) {
                    targetSt = a;
                    targetEnd = int.TryParse(s.Substring(dash + 1), out int b) ? b : a;
                }
            }

            // Relative target paths resolve against the owner's directory; a path GetFullPath
            // rejects becomes "" and walk then skips the link.
            string resolvedTarget = "";
            if (!string.IsNullOrEmpty(targetPath)) {
                try {
                    resolvedTarget = Path.IsPathRooted(targetPath)
                        ? Path.GetFullPath(targetPath)
                        : Path.GetFullPath(Path.Combine(ownerDir, targetPath));
                } catch { resolvedTarget = ""; }
            }

            int srcLineSt = 0, srcLineEnd = 0;
            bool found = false;
            bool unique = false;
            // Takes the first byte match, with no context scoring as in anchors, and marks it
            // unique only when it is the sole match.
            if (!string.IsNullOrEmpty(linkedWords)) {
                byte[] needle = Encoding.UTF8.GetBytes(linkedWords);
                var hits = FindAll(ownerBytes, needle);
                if (hits.Count >= 1) {
                    int firstHit = hits[0];
                    if (hits.Count == 1) unique = true;
                    srcLineSt = LineNumberAtByte(newlinePositions, firstHit);
                    srcLineEnd = LineNumberAtByte(newlinePositions, firstHit + needle.Length - 1);
                    found = true;
                }
            }

            if (lineFilter.HasValue) {
                if (!found) { linkIndex++; continue; }  // unbound link can't be "at" any line
                int L = lineFilter.Value;
                if (!(L >= srcLineSt && L <= srcLineEnd)) { linkIndex++; continue; }
            }

            result.Add(new ForwardLink {
                LinkIndex = linkIndex,
                TargetFile = resolvedTarget,
                TargetLineSt = targetSt,
                TargetLineEnd = targetEnd,
                LinkedWords = linkedWords ?? "",
                Reason = reason ?? "",
                SourceLineSt = srcLineSt,
                SourceLineEnd = srcLineEnd,
                Found = found,
                Unique = unique
            });
            linkIndex++;
        }

        return result;
    }

    /// <summary>
    /// Returns null for an absent, empty or non-integer value; "-3" gives -3, and callers apply
    /// their own defaults and clamps.
    /// </summary>
    private static int? ParseOptionalIntQuery(KebabHttp.HTTPCtx ctx, string key)
    {
        string s = KebabHttp.QueryGet(ctx, key);
        if (string.IsNullOrEmpty(s)) return null;
        if (int.TryParse(s, out int v)) return v;
        return null;
    }

    /// <summary>
    /// SourceLineSt and SourceLineEnd are the owner lines of the first linkedwords match, 0 when
    /// not found; TargetLineSt and TargetLineEnd come from "lineSt-End" and are 0 when it is absent
    /// or unparsed.
    /// </summary>
    internal sealed class ForwardLink
    {
        public int LinkIndex;
        public string TargetFile = "";
        public int TargetLineSt;
        public int TargetLineEnd;
        public string LinkedWords = "";
        public string Reason = "";
        public int SourceLineSt;
        public int SourceLineEnd;
        public bool Found;
        public bool Unique;
    }
}
