/*
 * Runs one dalnolor, with its ASP.NET port, against a temp plugins folder of compiled external
 * plugins and checks how requests reach plugins. PluginServer writes the folder before starting
 * the server. Through IClassFixture, xUnit builds a single PluginServer for all tests in
 * PluginDispatchTests, so those tests share its state and side effects. The tests cover the plugin
 * list, help and skills, aliases, external plugins loaded with or without a manifest, refusal of
 * ids already held by built-ins, MCP tool calls, self-update status, audit, built-in state routes
 * and forwarding through the ASP.NET port. AuthTokenTests starts a separate server to check that a
 * token reset reaches both ports.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Plugins;

/// <summary>One dalnolor with two external plugin folders and the ASP.NET port on.</summary>
public sealed class PluginServer : IDisposable
{
    /// <summary>
    /// Each fixture gets a fresh folder, so every inits.log starts empty and the hello route's
    /// count covers only this server.
    /// </summary>
    public string PluginsRoot { get; } = TestPaths.NewTempDir("plugins");
    public int AspNetPort => Program.AspNetPort;
    public DalnolorProgram Program { get; }

    public PluginServer()
    {
        // Two folders keep their own ids, one loaded with manifest.json and one without. The other
        // two claim "reports" and "notify", which the tests expect the server to refuse.
        ExternalPluginBuilder.Write(PluginsRoot, "hello-runtime", withManifestAssembly: true);
        ExternalPluginBuilder.Write(PluginsRoot, "hello-dynamic", withManifestAssembly: false);
        ExternalPluginBuilder.Write(PluginsRoot, "takes-reports", withManifestAssembly: false, descriptorId: "reports");
        ExternalPluginBuilder.Write(PluginsRoot, "takes-notify", withManifestAssembly: true, descriptorId: "notify");
        // All folders are written before the server is started with pluginsRoot pointing at them.
        Program = DalnolorProgram.WithAspNet(new() { ["pluginsRoot"] = PluginsRoot });
    }

    /// <summary>
    /// Sends the token in the X-Kebab-Token header to the ASP.NET port, using a new client per call
    /// with a 30 second timeout.
    /// </summary>
    public HttpResponseMessage AspNetGet(string path, string token)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{AspNetPort}{path}");
        request.Headers.Add("X-Kebab-Token", token);
        return http.Send(request);
    }

    public void Dispose()
    {
        Program.Dispose();
        // Delete errors are ignored so teardown does not fail the run.
        try { Directory.Delete(PluginsRoot, true); } catch { }
    }
}

public sealed class PluginDispatchTests : IClassFixture<PluginServer>
{
    private readonly PluginServer _server;
    private DalnolorProgram Dalnolor => _server.Program;

    /// <summary>
    /// xUnit injects the shared fixture, so every test here talks to the same server.
    /// </summary>
    public PluginDispatchTests(PluginServer server) => _server = server;

    private static string Text(HttpResponseMessage res) => res.Content.ReadAsStringAsync().Result;

    [Fact]
    public void PluginListNamesTheBuiltInsAndEachHasHelpAndSkills()
    {
        // The built-in reports row must be the single match even though an external plugin also
        // claims "reports", because that plugin's row has builtIn set to false.
        var list = RunningProgram.Json(Dalnolor.Get("/api/plugins"));
        var reports = list.GetProperty("plugins").EnumerateArray()
            .Single(p => p.GetProperty("id").GetString() == "reports" && p.GetProperty("builtIn").GetBoolean());
        Assert.Equal("Reports", reports.GetProperty("name").GetString());
        Assert.Equal("Markdown reports with comment/reply sidecars.", reports.GetProperty("description").GetString());
        Assert.True(reports.GetProperty("builtIn").GetBoolean());

        var help = RunningProgram.Json(Dalnolor.Get("/api/plugins/reports/help"));
        Assert.Contains(help.GetProperty("routes").EnumerateArray(), r => r.GetProperty("path").GetString() == "/api/plugins/reports/state");

        var skills = Dalnolor.Get("/api/plugins/reports/skills");
        Assert.Equal(HttpStatusCode.OK, skills.StatusCode);
        Assert.Contains("`GET /api/plugins/reports/state`", Text(skills));

        // An alias finds its plugin; an unknown id is a JSON 404.
        Assert.Equal("agent-composer", RunningProgram.Json(Dalnolor.Get("/api/plugins/ai-loop-console")).GetProperty("id").GetString());
        var missing = Dalnolor.Get("/api/plugins/no-such-plugin");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("plugin not found", RunningProgram.Json(missing).GetProperty("error").GetString());
    }

    [Theory]
    [InlineData("hello-runtime")]   // manifest.json names the DLL: PluginRuntime
    [InlineData("hello-dynamic")]   // a DLL alone: DynamicPluginRegistry
    public void ExternalPluginLoadsOnceAndAnswersItsRoute(string id)
    {
        // The hello field equals the folder id because descriptorId defaults to it. An inits value
        // of 1 means Initialize ran once for that folder.
        var hello = RunningProgram.Json(Dalnolor.Get($"/api/plugins/{id}/hello"));
        Assert.Equal(id, hello.GetProperty("hello").GetString());
        Assert.Equal(1, hello.GetProperty("inits").GetInt32());

        var rows = RunningProgram.Json(Dalnolor.Get("/api/plugins")).GetProperty("plugins").EnumerateArray()
            .Where(p => p.GetProperty("id").GetString() == id).ToList();
        // The plugin must appear in the list exactly once, and with status loaded.
        var row = Assert.Single(rows);
        Assert.Equal("loaded", row.GetProperty("status").GetString());
        Assert.False(row.GetProperty("builtIn").GetBoolean());
    }

    [Theory]
    [InlineData("reports", "reports")]   // a DLL alone: DynamicPluginRegistry
    [InlineData("notify", "settings")]   // manifest.json names the DLL: PluginRuntime
    public void AnExternalPluginCannotTakeABuiltInsId(string id, string stateField)
    {
        // The clashing external plugin is listed as a non-built-in row with status
        // refused-duplicate-id. The id's state route still answers from the built-in, with the
        // field "reports" or "settings", while the external plugin's hello route is 404.
        var refused = RunningProgram.Json(Dalnolor.Get("/api/plugins")).GetProperty("plugins").EnumerateArray()
            .Single(p => p.GetProperty("id").GetString() == id && !p.GetProperty("builtIn").GetBoolean());
        Assert.Equal("refused-duplicate-id", refused.GetProperty("status").GetString());
        Assert.True(RunningProgram.Json(Dalnolor.Get($"/api/plugins/{id}/state")).TryGetProperty(stateField, out _));
        Assert.Equal(HttpStatusCode.NotFound, Dalnolor.Get($"/api/plugins/{id}/hello").StatusCode);
    }

    /// <summary>
    /// Wraps a JSON-RPC tools/call with fixed id 3 and returns the first content item's text. That
    /// text is itself JSON, so callers parse it again.
    /// </summary>
    private string ToolText(string name, object arguments) =>
        RunningProgram.Json(Dalnolor.Post("/api/mcp", new { jsonrpc = "2.0", id = 3, method = "tools/call", @params = new { name, arguments } }))
            .GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;

    [Fact]
    public void McpInitializeListsToolsAndRoundTripsFiles()
    {
        // The note is written under "sub", which does not yet exist, so file_write must create its
        // parent folder.
        var scratch = TestPaths.NewTempDir("mcp");
        try
        {
            JsonElement Call(object request) => RunningProgram.Json(Dalnolor.Post("/api/mcp", request));

            var init = Call(new { jsonrpc = "2.0", id = 1, method = "initialize" });
            Assert.Equal(1, init.GetProperty("id").GetInt32());
            Assert.Equal("2024-11-05", init.GetProperty("result").GetProperty("protocolVersion").GetString());

            var tools = Call(new { jsonrpc = "2.0", id = 2, method = "tools/list" }).GetProperty("result").GetProperty("tools");
            Assert.Contains(tools.EnumerateArray(), t => t.GetProperty("name").GetString() == "file_write");

            var file = Path.Combine(scratch, "sub", "note.txt");
            // The content includes a non-ASCII letter and a newline, and the read must return it
            // byte for byte.
            Assert.True(JsonDocument.Parse(ToolText("file_write", new { path = file, content = "héllo\nworld" })).RootElement.GetProperty("ok").GetBoolean());
            var read = JsonDocument.Parse(ToolText("file_read", new { path = file })).RootElement;
            Assert.Equal("héllo\nworld", read.GetProperty("content").GetString());
            var listed = JsonDocument.Parse(ToolText("file_list", new { path = Path.Combine(scratch, "sub") })).RootElement;
            Assert.Equal("note.txt", Assert.Single(listed.GetProperty("entries").EnumerateArray()).GetProperty("name").GetString());

            // A missing file comes back as an error field inside the tool text rather than as a
            // JSON-RPC error.
            var missing = JsonDocument.Parse(ToolText("file_read", new { path = Path.Combine(scratch, "nope.txt") })).RootElement;
            Assert.Equal("file not found", missing.GetProperty("error").GetString());
        }
        finally { Directory.Delete(scratch, true); }
    }

    [Fact]
    public void McpTerminalInputWithItsSchemasArgumentsTypesIntoTheTerminal()
    {
        // Bash runs without profile or rc files, so startup files add nothing to the output.
        var id = JsonDocument.Parse(ToolText("terminal_create", new { name = "mcp", command = new[] { "bash", "--noprofile", "--norc" } }))
            .RootElement.GetProperty("id").GetString();
        // The \r acts as Enter. The shell expands $((6*7)) to 42, so "mcp-42" can only appear as
        // command output and never as echoed input.
        var sent = ToolText("terminal_input", new { id, text = "echo mcp-$((6*7))\r", senderName = "tests", reason = "mcp input" });
        Assert.True(JsonDocument.Parse(sent).RootElement.GetProperty("ok").GetBoolean(), sent);
        // The output is polled because the shell answers after terminal_input returns.
        Assert.True(Wait.Until(() => ToolText("terminal_output", new { id }).Contains("mcp-42")));
    }

    [Fact]
    public void SelfUpdateStatusReportsTheRunningVersion()
    {
        var status = RunningProgram.Json(Dalnolor.Get("/api/system/self-update/status"));
        Assert.Equal("1.0.0-dev", status.GetProperty("currentVersion").GetString());
        Assert.Equal("idle", status.GetProperty("phase").GetString());
    }

    [Fact]
    public void AuditListsTheMutatingRequestsJustMade()
    {
        // Eight hex characters of a new GUID keep the report id unique on the shared server.
        var marker = "audit-" + Guid.NewGuid().ToString("N")[..8];
        Dalnolor.Post("/api/plugins/reports/reports", new { id = marker, content = "# audited" });
        // The audit is filtered to the reports module, and the POST above must be listed with
        // outcome ok.
        var audit = RunningProgram.Json(Dalnolor.Get("/api/audit?module=reports"));
        Assert.Contains(audit.GetProperty("entries").EnumerateArray(),
            e => e.GetProperty("operation").GetString() == "POST /api/plugins/reports/reports"
                 && e.GetProperty("outcome").GetString() == "ok");
    }

    [Theory]
    [InlineData("/api/plugins/agent-composer/state")]
    [InlineData("/api/plugins/task-center/state")]
    [InlineData("/api/plugins/checklists/state")]
    [InlineData("/api/plugins/task-center/reports/state")]
    [InlineData("/api/plugins/agent-api/state")]
    [InlineData("/api/plugins/agent-operation-history/state")]
    [InlineData("/api/plugins/agent-send-log/count")]
    [InlineData("/api/plugins/agent-state-switch-log/count")]
    [InlineData("/api/plugins/ai-toolbox/state")]
    [InlineData("/api/plugins/artifact/state")]
    [InlineData("/api/plugins/bulletin/state")]
    [InlineData("/api/plugins/coaching/state")]
    [InlineData("/api/plugins/nlang/state")]
    [InlineData("/api/plugins/notify/state")]
    [InlineData("/api/plugins/overseer-notify/state")]
    [InlineData("/api/plugins/reception/state")]
    [InlineData("/api/plugins/reports/state")]
    [InlineData("/api/plugins/reverse-proxy/state")]
    [InlineData("/api/plugins/showcase/state")]
    [InlineData("/api/core/cockpits/state")]
    [InlineData("/api/core/plugin-cockpits")]
    [InlineData("/api/core/streams")]
    [InlineData("/api/settings/proxy")]
    [InlineData("/api/overseer/state")]
    [InlineData("/api/deliveries")]
    [InlineData("/api/audit")]
    [InlineData("/api/chua/cache/stats")]
    public void EveryBuiltInStateRouteAnswers(string path)
    {
        var res = Dalnolor.Get(path);
        // The failure message carries the path, the numeric status and the body.
        Assert.True(res.StatusCode == HttpStatusCode.OK, path + " → " + (int)res.StatusCode + " " + Text(res));
    }

    [Fact]
    public void BulletinTemplatesStayWithBulletinWhileArtifactServesTheAlias()
    {
        // Bulletin's own state lists its templates; Artifact's (served under the alias) counts pages.
        var templates = Dalnolor.Get("/api/plugins/bulletin/templates");
        Assert.Equal(HttpStatusCode.OK, templates.StatusCode);
        var aliasState = RunningProgram.Json(Dalnolor.Get("/api/plugins/bulletin/state"));
        Assert.True(aliasState.TryGetProperty("pageCount", out _));
    }

    [Fact]
    public void TheAspNetPortForwardsToTheSameDispatch()
    {
        // The dalnolor token is also accepted on the ASP.NET port.
        var viaGateway = _server.AspNetGet("/api/plugins/reports/state", Dalnolor.Token);
        Assert.Equal(HttpStatusCode.OK, viaGateway.StatusCode);
        Assert.True(RunningProgram.Json(viaGateway).GetProperty("ok").GetBoolean());
        var list = RunningProgram.Json(_server.AspNetGet("/api/plugins", Dalnolor.Token));
        Assert.Contains(list.GetProperty("plugins").EnumerateArray(), p => p.GetProperty("id").GetString() == "hello-runtime");
        // The skills index is public on the ASP.NET port and built from the same docs.
        var skills = _server.AspNetGet("/api/skills", "");
        Assert.Contains("GET /api/plugins/reports/skills", Text(skills));
    }
}

public sealed class AuthTokenTests
{
    [Fact]
    public void ResetTokenChangesTheTokenBothPortsAccept()
    {
        // This test has its own server, so resetting the token leaves the shared PluginServer
        // untouched.
        using var dalnolor = DalnolorProgram.WithAspNet();
        var aspNetPort = dalnolor.AspNetPort;
        // A fresh client per call, and only the status code is returned.
        HttpStatusCode Get(int port, string path, string token)
        {
            using var http = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}{path}");
            request.Headers.Add("X-Kebab-Token", token);
            return http.Send(request).StatusCode;
        }

        var oldToken = dalnolor.Token;
        var reset = RunningProgram.Json(dalnolor.Post("/api/auth/reset-token"));
        var newToken = reset.GetProperty("token").GetString()!;
        Assert.NotEqual(oldToken, newToken);

        // After the reset, the old token gets 401 and the new one gets 200 on both ports.
        Assert.Equal(HttpStatusCode.Unauthorized, Get(dalnolor.Port, "/api/auth/info", oldToken));
        Assert.Equal(HttpStatusCode.OK, Get(dalnolor.Port, "/api/auth/info", newToken));
        Assert.Equal(HttpStatusCode.Unauthorized, Get(aspNetPort, "/api/auth/info", oldToken));
        Assert.Equal(HttpStatusCode.OK, Get(aspNetPort, "/api/auth/info", newToken));
    }
}
