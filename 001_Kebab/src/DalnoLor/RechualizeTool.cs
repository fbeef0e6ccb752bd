/*
 * Walks every sidecar found under the root, parses it as JSON, resolves its owner file through
 * ChuaPlugin.LookupResult, and pairs each entry of the sidecar's links array with the resolver's
 * forward entry that has the same linkIndex. Per-link results go into LinkOutcome records and
 * totals into one RunResult, which later drives the printed summary and exit code. The only field
 * changed in a sidecar is ownerLine-End, and it is written back through a temporary file unless
 * dryRun is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Kebab.DalnoLor;

/// <summary>
/// Re-resolve every <c>.&lt;name&gt;.chua</c> sidecar link from its owner file (the <c>name</c> beside it) +
/// <c>linkedwords</c>, update <c>ownerLine-End</c> to the current resolution, and
/// rewrite the sidecar when anything changed. <c>linkedwords</c> is
/// never modified — it is immutable once a link is created.
///
/// This is the sidecar-side of chua-idempotency: .chua is source, its coords are a
/// cache. Re-running this tool after any .chua edit keeps every sidecar honest with
/// zero manual work. Designed to run repeatedly without drift.
/// </summary>
internal static class RechualizeTool
{
    /// <summary>
    /// One record per counted link; Reason is set only for broken or ambiguous links, and
    /// LinkedWords holds a display copy cut to 60 characters.
    /// </summary>
    public sealed class LinkOutcome
    {
        public string SidecarPath;
        public int LinkIndex;
        public string LinkedWords;
        public bool Found;
        public bool Unique;
        public int OwnerLineSt;
        public int OwnerLineEnd;
        public string Reason;
    }

    /// <summary>
    /// Totals for one run; Outcomes keeps every counted link so the broken and ambiguous reports
    /// can be filtered from it after the scan.
    /// </summary>
    public sealed class RunResult
    {
        public int SidecarsScanned;
        public int LinksTotal;
        public int LinksUpdated;
        public int LinksBrokenNotFound;
        public int LinksStaleAmbiguous;
        public int SidecarsFailedParse;
        public int SidecarsRewritten;
        public List<LinkOutcome> Outcomes = new List<LinkOutcome>();
    }

    /// <returns>2 for an invalid root, 1 when any link is broken, otherwise 0.</returns>
    public static int Run(string root, bool dryRun, bool verbose)
    {
        var res = new RunResult();
        string r;
        // GetFullPath throws on a malformed path, which is reported as an invalid root with exit
        // code 2.
        try { r = Path.GetFullPath(root); } catch { Console.Error.WriteLine($"rechualize: invalid root path '{root}'"); return 2; }
        if (!Directory.Exists(r)) { Console.Error.WriteLine($"rechualize: root does not exist: {r}"); return 2; }
        Console.WriteLine($"rechualize root={r} dryRun={dryRun}");

        foreach (string sc in ChuaSidecarPaths.EnumerateChuaFiles(r))
        {
            res.SidecarsScanned++;

            JsonNode parsed;
            try { parsed = JsonNode.Parse(File.ReadAllText(sc))!; }
            catch (Exception e) { res.SidecarsFailedParse++; Console.WriteLine($"  PARSE-FAIL {Rel(r, sc)}: {e.Message}"); continue; }
            // A root that is not an object, or one with no links array, is skipped silently and is
            // not counted as a parse failure.
            if (parsed is not JsonObject obj) continue;
            if (obj["links"] is not JsonArray links) continue;
            string owner = ChuaSidecarPaths.OwnerPathFromSidecar(sc);
            // Links of a sidecar whose owner is missing, or whose lookup fails below, are never
            // added to LinksTotal.
            if (!File.Exists(owner)) { Console.WriteLine($"  OWNER-MISSING {Rel(r, sc)} (owner={owner})"); continue; }

            var (status, raw) = ChuaPlugin.LookupResult(owner, null, r);
            if (status != 200) { Console.WriteLine($"  LOOKUP-FAIL {Rel(r, sc)}: status={status}"); continue; }
            JsonElement lookup;
            try { lookup = JsonSerializer.Deserialize<JsonElement>(raw); } catch { continue; }
            if (!lookup.TryGetProperty("forward", out JsonElement fwdArr) || fwdArr.ValueKind != JsonValueKind.Array) continue;

            // Forward entries without a numeric linkIndex map to -1 and are dropped; if an index
            // repeats, the last entry wins.
            var byIndex = new Dictionary<int, JsonElement>();
            foreach (JsonElement f in fwdArr.EnumerateArray())
            {
                int i = f.TryGetProperty("linkIndex", out JsonElement lx) && lx.ValueKind == JsonValueKind.Number ? lx.GetInt32() : -1;
                if (i >= 0) byIndex[i] = f;
            }

            bool dirty = false;
            // The array position i is the key matched against the resolver's linkIndex, so a
            // non-object entry is skipped but still uses up its index.
            for (int i = 0; i < links.Count; i++)
            {
                if (links[i] is not JsonObject link) continue;
                res.LinksTotal++;
                string linkedWords = link["linkedwords"]?.GetValue<string>() ?? "";
                // For example, 75 characters of linkedwords are shown as the first 60 followed by
                // an ellipsis.
                var outcome = new LinkOutcome { SidecarPath = sc, LinkIndex = i, LinkedWords = linkedWords.Length > 60 ? linkedWords.Substring(0, 60) + "…" : linkedWords };
                if (!byIndex.TryGetValue(i, out JsonElement er))
                {
                    outcome.Found = false; outcome.Reason = "no resolver entry";
                    res.LinksBrokenNotFound++; res.Outcomes.Add(outcome); continue;
                }
                bool fnd = er.TryGetProperty("found", out JsonElement fe) && fe.ValueKind == JsonValueKind.True;
                bool uniq = er.TryGetProperty("unique", out JsonElement ue) && ue.ValueKind == JsonValueKind.True;
                // A missing start or end line defaults to 0, and a start of 0 leaves the stored
                // range alone below.
                int st = er.TryGetProperty("sourceLineSt", out JsonElement se) ? se.GetInt32() : 0;
                int en = er.TryGetProperty("sourceLineEnd", out JsonElement ee) ? ee.GetInt32() : 0;
                outcome.Found = fnd; outcome.Unique = uniq; outcome.OwnerLineSt = st; outcome.OwnerLineEnd = en;

                if (!fnd)
                {
                    outcome.Reason = "linkedwords not found in owner";
                    res.LinksBrokenNotFound++; res.Outcomes.Add(outcome); continue;
                }
                // An ambiguous link is still counted and its range is still updated from the
                // resolver's context-picked candidate.
                if (!uniq) { outcome.Reason = "multiple candidates, context disambiguation tied"; res.LinksStaleAmbiguous++; }

                // ownerLine-End takes the resolver's start-end range; it is left
                // untouched when the resolver reports no start line.
                string newRange = st > 0 ? $"{st}-{en}" : "";
                string storedRange = link["ownerLine-End"]?.GetValue<string>() ?? "";
                // For example, st=12 and en=15 give "12-15"; a stored "10-13" is replaced and the
                // sidecar marked dirty, while a stored "12-15" leaves nothing to write.
                if (newRange.Length > 0 && storedRange != newRange)
                {
                    link["ownerLine-End"] = newRange;
                    dirty = true;
                    res.LinksUpdated++;
                }
                res.Outcomes.Add(outcome);
            }

            if (dirty && !dryRun)
            {
                try
                {
                    // Writing the full text to a .tmp file first and then moving it over the
                    // sidecar with overwrite avoids leaving a half-written sidecar if
                    // serialization or the write fails.
                    string tmp = sc + ".tmp";
                    string json = obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(tmp, json);
                    File.Move(tmp, sc, true);
                    res.SidecarsRewritten++;
                    Console.WriteLine($"  REWROTE {Rel(r, sc)} ({links.Count} links)");
                }
                catch (Exception e) { Console.Error.WriteLine($"  WRITE-FAIL {Rel(r, sc)}: {e.Message}"); }
            }
            else if (dirty && dryRun)
            {
                Console.WriteLine($"  DIRTY {Rel(r, sc)} (dryRun — not written)");
            }
            else if (verbose)
            {
                Console.WriteLine($"  OK     {Rel(r, sc)} ({links.Count} links, no changes)");
            }
        }

        Console.WriteLine();
        Console.WriteLine("=== rechualize summary ===");
        Console.WriteLine($"  sidecars scanned       : {res.SidecarsScanned}");
        Console.WriteLine($"  sidecars rewritten     : {res.SidecarsRewritten}{(dryRun ? " (dryRun: would-rewrite)" : "")}");
        Console.WriteLine($"  sidecars parse-failed  : {res.SidecarsFailedParse}");
        Console.WriteLine($"  links total            : {res.LinksTotal}");
        Console.WriteLine($"  links coord updated    : {res.LinksUpdated}");
        Console.WriteLine($"  links broken-not-found : {res.LinksBrokenNotFound}");
        Console.WriteLine($"  links stale-ambiguous  : {res.LinksStaleAmbiguous}");

        if (res.LinksBrokenNotFound > 0)
        {
            Console.WriteLine();
            Console.WriteLine("=== broken links (linkedwords not found in owner) ===");
            // Found is false both when the resolver had no entry for the index and when it
            // reported linkedwords not found, so both kinds are listed here.
            foreach (var o in res.Outcomes.Where(o => !o.Found))
            {
                Console.WriteLine($"  {Rel(r, o.SidecarPath)}[{o.LinkIndex}] : {o.LinkedWords}");
                Console.WriteLine($"    reason: {o.Reason}");
            }
        }
        if (res.LinksStaleAmbiguous > 0)
        {
            Console.WriteLine();
            Console.WriteLine("=== ambiguous links (multiple linkedwords candidates) ===");
            foreach (var o in res.Outcomes.Where(o => o.Found && !o.Unique))
                Console.WriteLine($"  {Rel(r, o.SidecarPath)}[{o.LinkIndex}] : {o.LinkedWords} → line {o.OwnerLineSt}-{o.OwnerLineEnd} (picked by context)");
        }
        // Parse failures, missing owners, lookup failures and ambiguous links do not change the
        // exit code.
        return res.LinksBrokenNotFound > 0 ? 1 : 0;
    }

    /// <summary>
    /// Turns a path into one relative to the root for log lines by normalizing backslashes to
    /// slashes and stripping the root prefix, ignoring case; for example root C:\repo and path
    /// C:\repo\a\b.chua give a/b.chua, and a path outside the root comes back normalized but whole.
    /// </summary>
    private static string Rel(string root, string path)
    {
        string Norm(string s) => s.Replace('\\', '/').TrimEnd('/');
        try
        {
            string pre = Norm(root) + "/";
            string n = Norm(path);
            return n.StartsWith(pre, StringComparison.OrdinalIgnoreCase) ? n.Substring(pre.Length) : n;
        }
        catch { return path; }
    }
}
