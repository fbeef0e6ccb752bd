/*
 * Holds one link between an owner range and a target range in a file and builds it from a JSON
 * link object whose ranges are "start-end" strings. ChuaDbCache stores lists of these and writes
 * their fields in a fixed order.
 */
using System;
using System.Text.Json;

namespace Kebab.DalnoLor
{
    internal sealed class ChuaLinkRecord
    {
        public string File = "";
        public string LinkedWords = "";
        public string Context = "";
        public string Reason = "";
        public int LinkIdx;
        public int OwnerLineStart;
        public int OwnerLineEnd;
        public int OwnerColStart;
        public int OwnerColEnd;
        public int TargetLineStart;
        public int TargetLineEnd;
        public int TargetColStart;
        public int TargetColEnd;

        /// <summary>
        /// Missing or non-string properties become empty strings; a missing owner line range
        /// becomes (0,0) while the other ranges fall back to (1,1).
        /// </summary>
        internal static ChuaLinkRecord FromJsonLink(JsonElement link, int linkIdx)
        {
            var ownerLine = ParseRange(JsonStr(link, "ownerLine-End"), 0, 0);
            var ownerCol = ParseRange(JsonStr(link, "ownerColSt-End"), 1, 1);
            var tgtLine = ParseRange(JsonStr(link, "lineSt-End"), 1, 1);
            var tgtCol = ParseRange(JsonStr(link, "colSt-End"), 1, 1);
            return new ChuaLinkRecord
            {
                File = JsonStr(link, "file"),
                LinkedWords = JsonStr(link, "linkedwords"),
                Context = JsonStr(link, "context"),
                Reason = JsonStr(link, "reason"),
                LinkIdx = linkIdx,
                OwnerLineStart = ownerLine.start,
                OwnerLineEnd = ownerLine.end,
                OwnerColStart = ownerCol.start,
                OwnerColEnd = ownerCol.end,
                TargetLineStart = tgtLine.start,
                TargetLineEnd = tgtLine.end,
                TargetColStart = tgtCol.start,
                TargetColEnd = tgtCol.end,
            };
        }

        private static string JsonStr(JsonElement obj, string name)
        {
            return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? ""
                : "";
        }

        /// <summary>
        /// Splits at the first '-' only: "5-9" gives (5,9), "7" gives (7,7), "9-5" gives (9,9), and
        /// "3-4-5" gives (3,3) because "4-5" doesn't parse. A start that is zero, negative or
        /// unparseable takes fallbackStart, and end is never left below start.
        /// </summary>
        private static (int start, int end) ParseRange(string value, int fallbackStart, int fallbackEnd)
        {
            if (string.IsNullOrWhiteSpace(value)) return (fallbackStart, fallbackEnd);
            var parts = value.Split('-', 2);
            var start = int.TryParse(parts[0], out var p1) ? p1 : fallbackStart;
            var end = parts.Length > 1 && int.TryParse(parts[1], out var p2) ? p2 : start;
            if (start <= 0) start = fallbackStart;
            if (end <= 0) end = start > 0 ? start : fallbackEnd;
            if (end < start) end = start;
            return (start, end);
        }
    }
}
