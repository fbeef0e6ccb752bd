using System.Net;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Services;

/// <summary>AI toolbox, reverse-proxy mappings and per-cockpit proxy settings, through dalnolor.</summary>
public sealed class StoreRoutesTests : IDisposable
{
    readonly DalnolorProgram _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public void Toolbox_tool_is_created_read_and_its_files_served()
    {
        var created = RunningProgram.Json(_app.Post("/api/plugins/ai-toolbox/tools", new { id = "grep", description = "search text", skills = "# grep\nuse -r" }));
        Assert.Equal("grep", created.GetProperty("tool").GetProperty("title").GetString());
        var tool = RunningProgram.Json(_app.Get("/api/plugins/ai-toolbox/tools/grep"));
        Assert.Equal("# grep\nuse -r", tool.GetProperty("skill").GetString());
        Assert.Contains(tool.GetProperty("files").EnumerateArray(), f => f.GetString() == "skills.md");
        _app.Post("/api/plugins/ai-toolbox/tools", new { id = "jq", title = "JSON query" });
        var listed = RunningProgram.Json(_app.Get("/api/plugins/ai-toolbox/tools")).GetProperty("tools").EnumerateArray().ToList();
        Assert.Contains(listed, t => t.GetProperty("id").GetString() == "grep" && t.GetProperty("description").GetString() == "search text" && t.GetProperty("hasSkills").GetBoolean());
        Assert.Contains(listed, t => t.GetProperty("title").GetString() == "JSON query" && !t.GetProperty("hasSkills").GetBoolean());

        var file = _app.Get("/api/plugins/ai-toolbox/tools/grep/files/skills.md");
        Assert.Equal("text/markdown; charset=utf-8", file.Content.Headers.ContentType!.ToString());
        Assert.Equal("# grep\nuse -r", file.Content.ReadAsStringAsync().Result);
        Assert.Equal(HttpStatusCode.NotFound, _app.Get("/api/plugins/ai-toolbox/tools/grep/files/none.md").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, _app.Get("/api/plugins/ai-toolbox/tools/none").StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, _app.Post("/api/plugins/ai-toolbox/tools", new { title = "no id" }).StatusCode);
    }

    [Fact]
    public void Reverse_proxy_mappings_are_created_updated_validated_and_deleted()
    {
        var created = RunningProgram.Json(_app.Post("/api/plugins/reverse-proxy/mappings", new { name = "docs", mountPath = "/docs", targetUrl = "http://127.0.0.1:9000/" }));
        var id = created.GetProperty("mapping").GetProperty("id").GetString();
        var updated = RunningProgram.Json(_app.Send(HttpMethod.Patch, $"/api/plugins/reverse-proxy/mappings/{id}", new { enabled = false, targetUrl = "http://127.0.0.1:9001/" }));
        Assert.False(updated.GetProperty("mapping").GetProperty("enabled").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, _app.Send(HttpMethod.Patch, $"/api/plugins/reverse-proxy/mappings/{id}", new { targetUrl = "ftp://127.0.0.1/" }).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, _app.Post("/api/plugins/reverse-proxy/mappings", new { mountPath = "/", targetUrl = "http://127.0.0.1:9000/" }).StatusCode);
        var state = RunningProgram.Json(_app.Get("/api/plugins/reverse-proxy/state"));
        Assert.Equal("http://127.0.0.1:9001/", state.GetProperty("mappings")[0].GetProperty("targetUrl").GetString());
        Assert.Equal(1, RunningProgram.Json(_app.Send(HttpMethod.Delete, $"/api/plugins/reverse-proxy/mappings/{id}")).GetProperty("removed").GetInt32());
        Assert.Empty(RunningProgram.Json(_app.Get("/api/plugins/reverse-proxy/state")).GetProperty("mappings").EnumerateArray());
    }

    [Fact]
    public void Cockpit_proxy_settings_are_written_read_back_and_listed()
    {
        var fresh = RunningProgram.Json(_app.Get("/api/core/cockpit-browser/work-1/proxy"));
        Assert.False(fresh.GetProperty("proxy").GetProperty("enabled").GetBoolean());

        var socksWithAuth = RunningProgram.Json(_app.Post("/api/core/cockpit-browser/work-1/proxy", new { enabled = true, command = "curl -x socks5://127.0.0.1:1080 -U me:pw http://x" }));
        Assert.Equal("invalid_proxy_settings", socksWithAuth.GetProperty("error").GetString());
        var saved = RunningProgram.Json(_app.Post("/api/core/cockpit-browser/work-1/proxy", new { enabled = true, command = "curl -x http://127.0.0.1:3128 -U me:pw http://x", restartCockpit = false }));
        Assert.True(saved.GetProperty("restartRequired").GetBoolean());
        var proxy = RunningProgram.Json(_app.Get("/api/core/cockpit-browser/work-1/proxy")).GetProperty("proxy");
        Assert.Equal("http", proxy.GetProperty("scheme").GetString());
        Assert.Equal(3128, proxy.GetProperty("port").GetInt32());
        Assert.True(proxy.GetProperty("hasPassword").GetBoolean());
        Assert.DoesNotContain("pw", proxy.GetProperty("proxyUrl").GetString());
        Assert.True(File.Exists(Path.Combine(_app.DataDir, "cockpit-proxies.json")));

        var list = RunningProgram.Json(_app.Get("/api/settings/proxy"));
        Assert.Equal("work-1", list.GetProperty("cockpits")[0].GetProperty("cockpitId").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, _app.Post("/api/settings/proxy", new { enabled = true }).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, _app.Post("/api/core/cockpit-browser/work-1/proxy", new { port = "x" }).StatusCode);

        var audit = RunningProgram.Json(_app.Get("/api/audit"));
        Assert.Contains("cockpit-browser/work-1/proxy", audit.GetRawText());

        // -X (the request's method) and -u (the server's login) are not the proxy's.
        _app.Post("/api/core/cockpit-browser/work-1/proxy", new { enabled = true, command = "curl -X POST -u srv:pw -x http://127.0.0.1:3129 http://x", restartCockpit = false });
        proxy = RunningProgram.Json(_app.Get("/api/core/cockpit-browser/work-1/proxy")).GetProperty("proxy");
        Assert.Equal("127.0.0.1", proxy.GetProperty("host").GetString());
        Assert.Equal("", proxy.GetProperty("username").GetString());
    }
}
