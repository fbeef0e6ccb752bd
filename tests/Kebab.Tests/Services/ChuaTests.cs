using System.Net;
using System.Text.Json;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Services;

/// <summary>Chua on scratch text files, through dalnolor's routes.</summary>
public sealed class ChuaTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own server and folder.
    /// </summary>
    readonly DalnolorProgram _app = new();
    readonly string _dir = TestPaths.NewTempDir("chua");
    readonly string _a, _b;

    public ChuaTests()
    {
        _a = Path.Combine(_dir, "a.txt");
        _b = Path.Combine(_dir, "b.txt");
        File.WriteAllText(_a, "alpha line\nsee the beta notes here\ngamma line\n");
        File.WriteAllText(_b, "b1\nbeta notes\nb3\n");
    }

    public void Dispose()
    {
        _app.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// The whole absolute path is escaped into one query value.
    /// </summary>
    string Q(string path) => "?path=" + Uri.EscapeDataString(path);

    void PutSidecar()
    {
        var json = "{\"links\":[{\"file\":\"b.txt\",\"linkedwords\":\"beta notes\",\"reason\":\"details\",\"lineSt-End\":\"2-2\"}]}";
        var req = new HttpRequestMessage(HttpMethod.Put, _app.Url("/api/chua/sidecar" + Q(_a))) { Content = new StringContent(json) };
        Assert.Equal(HttpStatusCode.OK, _app.Http.SendAsync(req).Result.StatusCode);
    }

    [Fact]
    public void Owner_sidecar_anchors_windows_and_epoch_guarded_edits()
    {
        var owner = RunningProgram.Json(_app.Get("/api/chua/owner" + Q(_a)));
        Assert.Contains("beta notes", owner.GetRawText());
        Assert.Equal(HttpStatusCode.OK, _app.Send(HttpMethod.Patch, "/api/chua/owner" + Q(_a), new { text = "alpha line\nsee the beta notes here\ngamma line\ndelta\n" }).StatusCode);
        PutSidecar();
        // The sidecar is stored beside a.txt as .a.txt.chua.
        Assert.True(File.Exists(Path.Combine(_dir, ".a.txt.chua")));

        var anchors = RunningProgram.Json(_app.Get("/api/chua/anchors" + Q(_a)));
        Assert.Equal(1, anchors.GetProperty("anchors").GetArrayLength());

        var window = RunningProgram.Json(_app.Get("/api/chua/file-window" + Q(_a) + "&lineStart=2&lineCount=2"));
        Assert.Contains("see the beta notes here", window.GetRawText());
        Assert.DoesNotContain("alpha line", window.GetRawText());
        // Windows on different files are taken as start and end pairs, and two windows give a
        // count of 2.
        var windows = RunningProgram.Json(_app.Post("/api/chua/file-windows", new { windows = new object[] { new { path = _a, lineStart = 1, lineEnd = 1 }, new { path = _b, lineStart = 2, lineEnd = 2 } } }));
        Assert.Equal(2, windows.GetProperty("count").GetInt32());

        var epoch = window.GetProperty("fileEpoch").GetInt64();
        var edit = _app.Send(HttpMethod.Patch, "/api/chua/file-edits", new { path = _a, expectedEpoch = epoch, edits = new[] { new { lineStart = 3, lineEnd = 3, text = "GAMMA" } } });
        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);
        Assert.Contains("\nGAMMA\n", File.ReadAllText(_a));
        var stale = _app.Send(HttpMethod.Patch, "/api/chua/file-edits", new { path = _a, expectedEpoch = epoch, edits = new[] { new { lineStart = 1, lineEnd = 1, text = "lost" } } });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.StartsWith("alpha line", File.ReadAllText(_a));
    }

    [Fact]
    public void Lookup_walk_windows_and_cache_follow_the_link()
    {
        PutSidecar();
        var forward = RunningProgram.Json(_app.Get("/api/chua/lookup" + Q(_a) + "&line=2"));
        var link = forward.GetProperty("forward")[0];
        Assert.Equal(_b, link.GetProperty("targetFile").GetString());
        Assert.Equal(2, link.GetProperty("sourceLineSt").GetInt32());

        // A reverse lookup without a line finds a.txt, and the index counts one sidecar.
        var reverse = RunningProgram.Json(_app.Get("/api/chua/lookup" + Q(_b)));
        Assert.Equal(_a, reverse.GetProperty("reverse")[0].GetProperty("sourcePath").GetString());
        Assert.Equal(1, reverse.GetProperty("index").GetProperty("sidecarCount").GetInt32());

        var walk = RunningProgram.Json(_app.Get("/api/chua/walk" + Q(_b) + "&direction=reverse"));
        Assert.Contains(walk.GetProperty("nodes").EnumerateArray(), n => n.GetProperty("path").GetString() == _a);

        var relation = RunningProgram.Json(_app.Get("/api/chua/relation-window" + Q(_a) + "&lineStart=1&lineEnd=3"));
        Assert.Equal(1, relation.GetProperty("linkCount").GetInt32());
        var context = _app.Post("/api/chua/context-window", new { path = _a, lineStart = 1, lineEnd = 3 });
        Assert.Contains("b.txt", context.Content.ReadAsStringAsync().Result);
        var route = RunningProgram.Json(_app.Get("/api/chua/route-window" + Q(_a) + "&lineStart=1&lineEnd=3"));
        Assert.Equal(1, route.GetProperty("routes").GetArrayLength());

        // The lookups above must have left at least one cache entry, and after a flush the cache
        // still reports that it exists.
        Assert.True(RunningProgram.Json(_app.Get("/api/chua/cache/stats")).GetProperty("cache").GetProperty("entryCount").GetInt32() >= 1);
        var flushed = RunningProgram.Json(_app.Post("/api/chua/cache/flush"));
        Assert.True(flushed.GetProperty("cache").GetProperty("exists").GetBoolean());
    }

    [Fact]
    public void Ai_look_select_and_edit_share_the_file_epoch_and_move_links()
    {
        File.WriteAllText(_a, "one\ntwo\nsee the beta notes here\n");
        var sidecar = "{\"links\":[{\"file\":\"b.txt\",\"linkedwords\":\"beta notes\",\"ownerLine-End\":\"3-3\",\"lineSt-End\":\"2-2\"}]}";
        File.WriteAllText(Path.Combine(_dir, ".a.txt.chua"), sidecar);

        var look = RunningProgram.Json(_app.Post("/api/chua/ai/look", new { path = _a, lineStart = 2, lineEnd = 3 }));
        Assert.Equal("two", look.GetProperty("lines")[0].GetProperty("text").GetString());
        Assert.Equal(3, look.GetProperty("totalLines").GetInt32());

        var select = RunningProgram.Json(_app.Post("/api/chua/ai/select", new { path = _a, query = "beta" }));
        var match = select.GetProperty("matches")[0];
        Assert.Equal(3, match.GetProperty("lineStart").GetInt32());
        // "see the " is 8 characters, so "beta" starts at column 9 with columns counted from 1.
        Assert.Equal(9, match.GetProperty("colStart").GetInt32());

        var epoch = select.GetProperty("fileEpoch").GetInt64();
        var edit = _app.Send(HttpMethod.Patch, "/api/chua/ai/edit", new { path = _a, expectedEpoch = epoch, lineStart = 1, lineEnd = 1, text = "uno\nuno bis" });
        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);
        Assert.Equal("uno\nuno bis\ntwo\nsee the beta notes here\n", File.ReadAllText(_a));
        Assert.Contains("\"4-4\"", File.ReadAllText(Path.Combine(_dir, ".a.txt.chua")));

        // This request reuses the pre-edit epoch and omits lineEnd, yet it is still refused with
        // 409.
        var stale = _app.Send(HttpMethod.Patch, "/api/chua/ai/edit", new { path = _a, expectedEpoch = epoch, lineStart = 1, text = "x" });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        // The plain file-edits route sees the AI edit's epoch too.
        var plain = _app.Send(HttpMethod.Patch, "/api/chua/file-edits", new { path = _a, expectedEpoch = epoch, edits = new[] { new { lineStart = 1, lineEnd = 1, text = "x" } } });
        Assert.Equal(HttpStatusCode.Conflict, plain.StatusCode);
        // The pattern "(" is not a valid regex, so the select gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, _app.Post("/api/chua/ai/select", new { path = _a, query = "(", regex = true }).StatusCode);
    }
}
