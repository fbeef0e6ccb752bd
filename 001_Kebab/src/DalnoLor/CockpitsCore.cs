/*
 * Serves the cockpit HTTP API under /api/core/cockpits and keeps cockpit state in a JSON file in
 * the data directory. TryHandle turns each request path and method into a call on a single shared
 * CockpitService. It reads request bodies through ParseJson and writes every reply through
 * WriteJson. Init must run first, because TryHandle uses _service without a null check. Under the
 * /ai/ prefix, the caller's identity comes from senderName, and human-involve and force-release
 * are not served.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Kebab.Shared.Json;
using Kebab.Shared.Cockpits;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor {

    internal static class CockpitsCore {

        /// <summary>
        /// Set once by Init and shared by every request; _path stays null until Init runs.
        /// </summary>
        private static CockpitService _service;
        private static string _path;
        /// <summary>
        /// Makes whole writes run one at a time, so two saves never write to the same .tmp file at
        /// once.
        /// </summary>
        private static readonly object _ioLock = new object();

        /// <summary>
        /// Creates the directory if it is missing, so the later temp-file write has somewhere to
        /// go.
        /// </summary>
        public static void Init(string dataDir) {
            System.IO.Directory.CreateDirectory(dataDir);
            _path = System.IO.Path.Combine(dataDir, "cockpits.json");
            // The service gets the disk read and write as delegates, so it never handles the file
            // path itself.
            _service = new CockpitService(ReadFromDisk, WriteToDisk);
        }

        private static CockpitState ReadFromDisk() { return JsonFile.ReadOrNew<CockpitState>(_path); }
        private static void WriteToDisk(CockpitState s) {
            // Before Init, _path is null, so saves are silently skipped instead of going to a
            // relative path.
            if (string.IsNullOrEmpty(_path)) return;
            lock (_ioLock) {
                // Any failure while serializing or doing file IO is swallowed, so the caller gets
                // no signal that a save was lost.
                try {
                    // The full state goes to a sibling .tmp file first and is then swapped in, so
                    // an interrupted write leaves the old file intact.
                    string tmp = _path + ".tmp";
                    System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(s, JsonFile.Indented));
                    // File.Replace needs the destination to exist, so the very first save uses
                    // Move instead.
                    if (System.IO.File.Exists(_path)) System.IO.File.Replace(tmp, _path, null);
                    else System.IO.File.Move(tmp, _path);
                }
                catch { /* best effort */ }
            }
        }

        // Returns true if the request was handled.
        public static bool TryHandle(HTTPCtx ctx) {
            // A null path becomes "", which fails the prefix check and makes the method return
            // false.
            string path = ctx.Request.LocalPath ?? "";
            if (!path.StartsWith("/api/core/cockpits", StringComparison.OrdinalIgnoreCase)) return false;
            // Methods are compared case-sensitively against upper-case names; a missing method
            // counts as GET.
            string method = ctx.Request.Method ?? "GET";

            // The trailing slash is required, so "/api/core/cockpits/ai" without it is parsed as a
            // cockpit with id "ai".
            bool aiMode = path.StartsWith("/api/core/cockpits/ai/", StringComparison.OrdinalIgnoreCase);
            // Example: "/api/core/cockpits/ai/abc/acquire" gives "/ai/abc/acquire", then
            // "/abc/acquire", and finally "abc/acquire" after the trim.
            string rest = path.Substring("/api/core/cockpits".Length);
            if (aiMode) rest = rest.Substring("/ai".Length);
            rest = rest.TrimStart('/');

            // "state" is only an alias for listing; POST to "state" falls through and treats
            // "state" as an id.
            if ((rest == "" || rest == "state") && method == "GET") {
                WriteJson(ctx.Response, 200, new { ok = true, cockpits = _service.List() });
                return true;
            }

            // Creation is also reachable as POST /api/core/cockpits/ai/ because the ai prefix is
            // already stripped.
            if (rest == "" && method == "POST") {
                var p = ParseJson(ctx);
                string name = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "name"), "");
                // A cockpit created without a type is stored as "browser".
                string kind = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "type"), "browser");
                string desc = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "description"), "");
                string ep = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "endpoint"), "");
                var allow = ReadStringArray(JsonHelper.GetPropertyOrDefault(p, "allowedAgents"));
                // A malformed body parses as an empty object, so it ends up here with a 400 rather
                // than an exception.
                if (string.IsNullOrEmpty(name)) { WriteJson(ctx.Response, 400, new { ok = false, error = "name required" }); return true; }
                var c = _service.Create(name, kind, desc, ep, allow);
                WriteJson(ctx.Response, 200, new { ok = true, cockpit = c });
                return true;
            }

            // Only the first two segments are read, so "abc/acquire/extra" still acts as an
            // acquire on "abc".
            var parts = rest.Split('/');
            // An empty first segment, such as PUT on the root, skips every branch and returns
            // false.
            if (parts.Length >= 1 && !string.IsNullOrEmpty(parts[0])) {
                string id = parts[0];
                string action = parts.Length > 1 ? parts[1] : "";

                if (string.IsNullOrEmpty(action) && method == "GET") {
                    var c = _service.Get(id);
                    if (c == null) { WriteJson(ctx.Response, 404, new { ok = false, error = "not found" }); return true; }
                    WriteJson(ctx.Response, 200, new { ok = true, cockpit = c });
                    return true;
                }
                if (string.IsNullOrEmpty(action) && method == "DELETE") {
                    bool removed = _service.Delete(id);
                    // On a failed delete only ok is returned, with no error text.
                    WriteJson(ctx.Response, removed ? 200 : 404, new { ok = removed });
                    return true;
                }
                if (action == "allowed-agents" && method == "POST") {
                    var p = ParseJson(ctx);
                    // A missing or non-array "agents" value gives an empty list; entries that are
                    // not strings are dropped.
                    var allow = ReadStringArray(JsonHelper.GetPropertyOrDefault(p, "agents"));
                    var c = _service.SetAllowedAgents(id, allow);
                    if (c == null) { WriteJson(ctx.Response, 404, new { ok = false, error = "not found" }); return true; }
                    WriteJson(ctx.Response, 200, new { ok = true, cockpit = c });
                    return true;
                }
                if (action == "acquire" && method == "POST") {
                    var p = ParseJson(ctx);
                    // The holder name comes from senderName on AI routes and from agentName on
                    // human routes; if it is missing, "" is passed on.
                    string who = aiMode ? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "senderName"), "") : JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "agentName"), "");
                    var (ok, cockpit, held) = _service.Acquire(id, who);
                    // A refused acquire becomes 409 Conflict, and held and cockpit are still
                    // returned so the caller can see the current state.
                    WriteJson(ctx.Response, ok ? 200 : 409, new { ok = ok, held = held, cockpit = cockpit });
                    return true;
                }
                if (action == "release" && method == "POST") {
                    var p = ParseJson(ctx);
                    string who = aiMode ? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "senderName"), "") : JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "agentName"), "");
                    var (ok, cockpit, held) = _service.Release(id, who);
                    WriteJson(ctx.Response, ok ? 200 : 409, new { ok = ok, held = held, cockpit = cockpit });
                    return true;
                }
                if (action == "hasten" && method == "POST") {
                    var p = ParseJson(ctx);
                    // Hasten names the requester byAgent on human routes, but on AI routes it uses
                    // senderName like acquire and release.
                    string byAgent = aiMode ? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "senderName"), "") : JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "byAgent"), "");
                    string reason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "reason"), "");
                    var (ok, cockpit, held) = _service.Hasten(id, byAgent, reason);
                    WriteJson(ctx.Response, ok ? 200 : 409, new { ok = ok, held = held, cockpit = cockpit });
                    return true;
                }
                // Admin actions are refused on AI routes by falling through to return false, not
                // by sending an error.
                if (action == "human-involve" && method == "POST" && !aiMode) {
                    var p = ParseJson(ctx);
                    string reason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "reason"), "");
                    var (ok, cockpit, held) = _service.HumanInvolve(id, reason);
                    // Unlike acquire, release and hasten, a failure here maps to 404 rather than
                    // 409.
                    WriteJson(ctx.Response, ok ? 200 : 404, new { ok = ok, held = held, cockpit = cockpit });
                    return true;
                }
                if (action == "force-release" && method == "POST" && !aiMode) {
                    var p = ParseJson(ctx);
                    string reason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(p, "reason"), "");
                    var (ok, cockpit, held) = _service.ForceRelease(id, reason);
                    WriteJson(ctx.Response, ok ? 200 : 404, new { ok = ok, held = held, cockpit = cockpit });
                    return true;
                }
                if (action == "touch" && method == "POST") {
                    // Touch's outcome is not used; a follow-up Get decides between 200 and 404.
                    _service.Touch(id);
                    var c = _service.Get(id);
                    WriteJson(ctx.Response, c == null ? 404 : 200, new { ok = c != null, cockpit = c });
                    return true;
                }
            }

            // Returning false lets the caller try other handlers for unmatched paths under the
            // prefix.
            return false;
        }

        /// <summary>
        /// Returns fixed text that is not generated from the routing above, so route changes must
        /// be copied here by hand.
        /// </summary>
        public static string SkillsMarkdown() {
            return "# dalnolor Cockpits\n\n" +
                   "Cockpits are checkout-style AI workspaces (browsers, remote desktops, instruments). Routes live under `/api/core/cockpits` (core, not a plugin).\n\n" +
                   "## Human routes\n" +
                   "- `GET    /api/core/cockpits[/state]` — list cockpits\n" +
                   "- `GET    /api/core/cockpits/{id}` — one cockpit\n" +
                   "- `POST   /api/core/cockpits` — `{name, type?, description?, endpoint?, allowedAgents?:[...]}`\n" +
                   "- `DELETE /api/core/cockpits/{id}`\n" +
                   "- `POST   /api/core/cockpits/{id}/allowed-agents` — `{agents:[...]}`\n" +
                   "- `POST   /api/core/cockpits/{id}/acquire` — `{agentName}`\n" +
                   "- `POST   /api/core/cockpits/{id}/release` — `{agentName}`\n" +
                   "- `POST   /api/core/cockpits/{id}/hasten` — `{byAgent, reason}`\n" +
                   "- `POST   /api/core/cockpits/{id}/human-involve` — `{reason}` (human override flag)\n" +
                   "- `POST   /api/core/cockpits/{id}/force-release` — `{reason}` (human admin)\n" +
                   "- `POST   /api/core/cockpits/{id}/touch` — holder heartbeat\n\n" +
                   "## AI routes\n" +
                   "Replace `/api/core/cockpits/...` with `/api/core/cockpits/ai/...` and pass `senderName` (used as the agentName for acquire/release/hasten).\n\n" +
                   "## Verdicts\n" +
                   "- `acquired`, `released`, `already_idle`, `not_found`, `not_allowed`, `in_use`, `idle`, `self_hasten`, `force_released`, `human_override`, `hastened`.\n";
        }

        // ---------------- helpers ----------------

        private static List<string> ReadStringArray(JsonElement el) {
            var list = new List<string>();
            // Missing, null or object values all give an empty list rather than an error.
            if (el.ValueKind != JsonValueKind.Array) return list;
            foreach (var e in el.EnumerateArray()) {
                if (e.ValueKind == JsonValueKind.String) list.Add(e.GetString());
            }
            return list;
        }

        private static JsonElement ParseJson(HTTPCtx ctx) {
            try {
                // A null or empty body is treated as "{}", so property lookups fall back to their
                // defaults.
                string body = ctx.Request.Body == null ? "{}" : Encoding.UTF8.GetString(ctx.Request.Body);
                return JsonSerializer.Deserialize<JsonElement>(string.IsNullOrEmpty(body) ? "{}" : body);
            }
            catch {
                // Invalid JSON or a bad UTF-8 decode also yields an empty object, so ParseJson
                // never throws to the router.
                return JsonSerializer.Deserialize<JsonElement>("{}");
            }
        }

        private static void WriteJson(HTTPResponse res, int status, object payload) {
            res.StatusCode = status;
            res.ContentType = "application/json; charset=utf-8";
            // Default serializer options keep the anonymous property names as written, such as ok,
            // held and cockpit.
            byte[] b = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
            res.Write(b, 0, b.Length);
        }
    }
}
