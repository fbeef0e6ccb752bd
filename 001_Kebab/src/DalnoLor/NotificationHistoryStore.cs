/*
 * Persists notification items in one SQLite table, storing each item's full JSON plus copies of
 * its searchable fields as columns. Initialize must run first: it builds the schema, imports the
 * legacy log once, trims, and returns the id to continue from. Add, Trim, Clear and Read each open
 * their own short-lived connection to Path, so the class keeps no other state. Read pages newest
 * first under a "before" id, so rows inserted later do not shift pages already shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Kebab.DalnoLor;

/// <summary>
/// NotifyPlugin's event history in SQLite, newest first. Ids come from NotifyPlugin; the
/// AUTOINCREMENT sequence remembers the highest id ever stored, so ids are not reused after a
/// clear or a restart.
/// </summary>
internal sealed class NotificationHistoryStore
{
    public sealed class Page
    {
        public List<NotifyPlugin.Item> items { get; init; } = new();
        public long total { get; init; }
        public int page { get; init; }
        public int pageSize { get; init; }
        /// <summary>
        /// Zero when total is zero; otherwise total divided by pageSize and rounded up, so 101 rows
        /// at 20 per page give 6.
        /// </summary>
        public int pageCount { get; init; }
        /// <summary>The highest id the pages are read up to; passing it back pins the snapshot.</summary>
        public long before { get; init; }
    }

    public string Path { get; }

    public NotificationHistoryStore(string dbPath)
    {
        Path = dbPath;
    }

    /// <summary>
    /// Creates the schema, imports the legacy JSONL log once into an empty table, trims to cap and
    /// returns the next id to hand out.
    /// </summary>
    public long Initialize(string legacyJsonlPath, int cap)
    {
        var dir = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var conn = Open();
        using (var c = conn.CreateCommand())
        {
            c.CommandText = @"
CREATE TABLE IF NOT EXISTS notifications (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    at TEXT NOT NULL,
    kind TEXT NOT NULL,
    level TEXT NOT NULL,
    source TEXT NOT NULL,
    title TEXT NOT NULL,
    body TEXT NOT NULL,
    issuer TEXT NOT NULL,
    item_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_notifications_kind ON notifications(kind, id);";
            c.ExecuteNonQuery();
        }
        // A user_version of 0 marks a database that was never initialized, so the legacy import
        // runs at most once. The version is set to 1 even when there is no legacy file.
        if (UserVersion(conn) == 0)
        {
            if (!string.IsNullOrEmpty(legacyJsonlPath) && File.Exists(legacyJsonlPath))
                ImportLegacy(conn, legacyJsonlPath);
            using var v = conn.CreateCommand();
            v.CommandText = "PRAGMA user_version = 1";
            v.ExecuteNonQuery();
        }
        TrimLocked(conn, cap);
        using var s = conn.CreateCommand();
        // sqlite_sequence keeps the highest id ever inserted, even after those rows were trimmed
        // or cleared. A table that never had rows gives 0, so the first id handed out is 1.
        s.CommandText = "SELECT COALESCE((SELECT seq FROM sqlite_sequence WHERE name = 'notifications'), 0)";
        return Convert.ToInt64(s.ExecuteScalar()) + 1;
    }

    public void Add(NotifyPlugin.Item item, int cap)
    {
        using var conn = Open();
        // Inserts under the item's own id, then trims so the table does not stay above cap rows.
        Insert(conn, null, item);
        TrimLocked(conn, cap);
    }

    public void Trim(int cap)
    {
        using var conn = Open();
        TrimLocked(conn, cap);
    }

    public int Clear()
    {
        using var conn = Open();
        using var c = conn.CreateCommand();
        c.CommandText = "DELETE FROM notifications";
        // Returns the number of rows deleted. sqlite_sequence is untouched, so later ids keep
        // counting up.
        return c.ExecuteNonQuery();
    }

    /// <summary>
    /// types is a comma list of hook (source "hook:…"), event, notification (kinds), warn and
    /// error (levels); any of them matches. q searches title, body, source and issuer.
    /// </summary>
    public Page Read(int page, int pageSize, string types, string q, long before)
    {
        // page falls back to 1 and pageSize is held to 1..100, so asking for 500 rows reads 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        using var conn = Open();
        // With no before id given, the current highest id becomes the snapshot bound. It is
        // returned in the Page so the client can pass it back for later pages.
        if (before <= 0)
        {
            using var m = conn.CreateCommand();
            m.CommandText = "SELECT COALESCE(MAX(id), 0) FROM notifications";
            before = Convert.ToInt64(m.ExecuteScalar());
        }
        var where = new StringBuilder("id <= $before");
        var ors = new List<string>();
        foreach (var raw in (types ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Type names match case-insensitively, and unknown names are ignored; if none is
            // known, no type filter is added. "warn,hook" yields level = 'warn' OR source LIKE
            // 'hook:%'.
            switch (raw.ToLowerInvariant())
            {
                case "hook": ors.Add("source LIKE 'hook:%'"); break;
                case "event": ors.Add("kind = 'event'"); break;
                case "notification": ors.Add("kind = 'notification'"); break;
                case "warn": ors.Add("level = 'warn'"); break;
                case "error": ors.Add("level = 'error'"); break;
            }
        }
        if (ors.Count > 0) where.Append(" AND (").Append(string.Join(" OR ", ors)).Append(')');
        var text = (q ?? "").Trim();
        if (text.Length > 0)
            where.Append(" AND (instr(lower(title), $q) > 0 OR instr(lower(body), $q) > 0 OR instr(lower(source), $q) > 0 OR instr(lower(issuer), $q) > 0)");

        long total;
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT COUNT(*) FROM notifications WHERE " + where;
            Bind(c, before, text);
            total = Convert.ToInt64(c.ExecuteScalar());
        }
        var items = new List<NotifyPlugin.Item>();
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT item_json FROM notifications WHERE " + where + " ORDER BY id DESC LIMIT $limit OFFSET $offset";
            Bind(c, before, text);
            c.Parameters.AddWithValue("$limit", pageSize);
            // The offset is computed as a long so a large page number cannot overflow an int; page
            // 3 at 20 rows skips 40.
            c.Parameters.AddWithValue("$offset", (long)(page - 1) * pageSize);
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                try
                {
                    var item = JsonSerializer.Deserialize<NotifyPlugin.Item>(r.GetString(0));
                    if (item != null) items.Add(item);
                }
                catch (JsonException) { }
            }
        }
        return new Page
        {
            items = items,
            total = total,
            page = page,
            pageSize = pageSize,
            pageCount = (int)((total + pageSize - 1) / pageSize),
            before = before,
        };
    }

    private static void Bind(SqliteCommand c, long before, string text)
    {
        c.Parameters.AddWithValue("$before", before);
        // $q is bound only when the WHERE clause built in Read refers to it.
        if (text.Length > 0) c.Parameters.AddWithValue("$q", text.ToLowerInvariant());
    }

    private static void Insert(SqliteConnection conn, SqliteTransaction? tx, NotifyPlugin.Item item)
    {
        using var c = conn.CreateCommand();
        c.Transaction = tx;
        // INSERT OR REPLACE makes an item with an existing id overwrite that row instead of
        // failing.
        c.CommandText = @"
INSERT OR REPLACE INTO notifications (id, at, kind, level, source, title, body, issuer, item_json)
VALUES ($id, $at, $kind, $level, $source, $title, $body, $issuer, $item_json)";
        c.Parameters.AddWithValue("$id", item.Id);
        c.Parameters.AddWithValue("$at", item.At ?? "");
        c.Parameters.AddWithValue("$kind", item.Kind ?? "");
        c.Parameters.AddWithValue("$level", item.Level ?? "");
        c.Parameters.AddWithValue("$source", item.Source ?? "");
        c.Parameters.AddWithValue("$title", item.Title ?? "");
        c.Parameters.AddWithValue("$body", item.Body ?? "");
        c.Parameters.AddWithValue("$issuer", item.Issuer ?? "");
        c.Parameters.AddWithValue("$item_json", JsonSerializer.Serialize(item));
        c.ExecuteNonQuery();
    }

    /// <summary>Lines are items as NotifyPlugin logged them; ids are made strictly increasing.</summary>
    private static void ImportLegacy(SqliteConnection conn, string path)
    {
        using var tx = conn.BeginTransaction();
        long next = 1;
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            NotifyPlugin.Item? item;
            try { item = JsonSerializer.Deserialize<NotifyPlugin.Item>(line); }
            catch (JsonException) { continue; }
            if (item == null) continue;
            // Ids are forced to rise, so logged ids 5, 3, 0 are stored as 5, 6, 7. Unparsable or
            // null lines are skipped, and the whole import commits as one transaction.
            item.Id = Math.Max(next, item.Id);
            next = item.Id + 1;
            Insert(conn, tx, item);
        }
        tx.Commit();
    }

    private static void TrimLocked(SqliteConnection conn, int cap)
    {
        using var c = conn.CreateCommand();
        // Keeps the cap newest rows. The subquery finds the (cap+1)-th newest id, and everything
        // at or below it is deleted. With cap 3 and ids 1..5 it finds 2 and deletes 1 and 2. With
        // cap rows or fewer it finds nothing, and nothing is deleted. A cap below 1 counts as 1.
        c.CommandText = "DELETE FROM notifications WHERE id <= (SELECT id FROM notifications ORDER BY id DESC LIMIT 1 OFFSET $cap)";
        c.Parameters.AddWithValue("$cap", Math.Max(1, cap));
        c.ExecuteNonQuery();
    }

    private static long UserVersion(SqliteConnection conn)
    {
        using var c = conn.CreateCommand();
        c.CommandText = "PRAGMA user_version";
        return Convert.ToInt64(c.ExecuteScalar());
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path }.ToString());
        conn.Open();
        return conn;
    }
}
