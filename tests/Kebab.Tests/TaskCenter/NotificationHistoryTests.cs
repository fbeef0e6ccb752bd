/*
 * Tests the SQLite-backed notification history and the popup's action URL check. Each test builds
 * a NotificationHistoryStore in its own temp directory and calls Initialize before Add, Read or
 * Clear. Item makes rows whose id, kind, level, title and source the test controls. Dispose clears
 * the SQLite connection pools before it deletes the directory.
 */
using System.Text.Json;
using Kebab.DalnoLor;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.TaskCenter;

/// <summary>The notification history's SQLite store and the action URL rule of the popup channel.</summary>
public sealed class NotificationHistoryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh directory and database.
    /// </summary>
    readonly string _dir = TestPaths.NewTempDir("notify-history");

    public void Dispose()
    {
        // Pooled connections can keep the database file open, so they are cleared first to let the
        // directory be deleted; any failure to delete is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// An empty title becomes "t" plus the id, so item 4 is titled "t4"; At is the current UTC time
    /// in round-trip format.
    /// </summary>
    static NotifyPlugin.Item Item(long id, string kind = "notification", string level = "info", string title = "", string source = "kebab") =>
        new() { Id = id, At = DateTime.UtcNow.ToString("O"), Kind = kind, Level = level, Title = title == "" ? "t" + id : title, Source = source };

    [Fact]
    public void Pages_are_newest_first_pinned_to_a_snapshot_and_filtered_by_type_and_text()
    {
        var store = new NotificationHistoryStore(Path.Combine(_dir, "n.sqlite"));
        // Initialize returns the next id to hand out, which is 1 for an empty store with no legacy
        // log.
        Assert.Equal(1, store.Initialize("", 100));
        for (var i = 1; i <= 5; i++) store.Add(Item(i), 100);
        store.Add(Item(6, kind: "event", source: "hook:claude", title: "Stop"), 100);
        store.Add(Item(7, level: "error", title: "build failed"), 100);

        var first = store.Read(1, 3, "", "", 0);
        Assert.Equal(new long[] { 7, 6, 5 }, first.items.Select(i => i.Id));
        Assert.Equal(7, first.total);
        // Seven rows in pages of three give three pages (3, 3, 1).
        Assert.Equal(3, first.pageCount);
        store.Add(Item(8), 100);
        // Page two of the same snapshot does not shift by the newer row.
        Assert.Equal(new long[] { 4, 3, 2 }, store.Read(2, 3, "", "", first.before).items.Select(i => i.Id));

        // The type filter "hook" picks only item 6, the one with a hook source. "event,error"
        // matches either a kind or a level, and the text search ignores case.
        Assert.Equal(new long[] { 6 }, store.Read(1, 10, "hook", "", 0).items.Select(i => i.Id));
        Assert.Equal(new long[] { 7, 6 }, store.Read(1, 10, "event,error", "", 0).items.Select(i => i.Id));
        Assert.Equal(new long[] { 7 }, store.Read(1, 10, "", "BUILD", 0).items.Select(i => i.Id));
    }

    [Fact]
    public void Retention_drops_the_oldest_and_ids_continue_after_a_clear_and_a_restart()
    {
        var db = Path.Combine(_dir, "n.sqlite");
        var legacy = Path.Combine(_dir, "notifications.jsonl");
        File.WriteAllLines(legacy, new[] { JsonSerializer.Serialize(Item(5)), "{broken", JsonSerializer.Serialize(Item(3)) });

        var store = new NotificationHistoryStore(db);
        // The legacy log is imported once, with ids made increasing (5, then 6).
        Assert.Equal(7, store.Initialize(legacy, 100));
        Assert.Equal(new long[] { 6, 5 }, store.Read(1, 10, "", "", 0).items.Select(i => i.Id));
        // With a limit of three, each Add trims the table to the newest three rows, so 5 and 6 are
        // gone once 9 is in.
        for (var i = 7; i <= 9; i++) store.Add(Item(i), 3);
        Assert.Equal(new long[] { 9, 8, 7 }, store.Read(1, 10, "", "", 0).items.Select(i => i.Id));

        Assert.Equal(3, store.Clear());
        var reopened = new NotificationHistoryStore(db);
        // After the clear the next id is still 10. The legacy log is not imported again, so the
        // table stays empty.
        Assert.Equal(10, reopened.Initialize(legacy, 100));
        Assert.Equal(0, reopened.Read(1, 10, "", "", 0).total);
    }

    [Theory]
    [InlineData("https://example.com/x", true)]
    [InlineData("http://127.0.0.1:9708/", true)]
    [InlineData("/deliveries/abc/", true)]
    [InlineData("//evil.example/x", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("", false)]
    public void Only_web_urls_and_single_slash_kebab_paths_are_actions(string url, bool supported)
    {
        Assert.Equal(supported, KebabNotificationPopup.IsSupportedActionUrl(url));
    }
}
