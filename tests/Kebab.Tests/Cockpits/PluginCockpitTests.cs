/*
 * Loads a compiled test plugin from a temporary plugins folder into a dalnolor and drives one
 * plugin cockpit through its whole life. The steps are listing its kind, creating an instance,
 * sending input, reading a snapshot and a WebSocket frame with the instance's scoped token, and
 * deleting it. The scoped token must open that instance's routes and be refused on the cockpit
 * lists. The folder is removed in a finally block whether the test passes or fails.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Kebab.Shared.Streaming;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Cockpits;

public class PluginCockpitTests
{
    /// <summary>tests/CockpitTestPlugin, built beside the programs.</summary>
    private static string PluginDll => Path.GetFullPath(Path.Combine(TestPaths.Bin, "..", "testplugin",
        new DirectoryInfo(TestPaths.Bin).Name, "CockpitTestPlugin.dll"));

    [Fact]
    public void Plugin_cockpit_is_created_driven_streamed_and_deleted_with_a_token_scoped_to_it()
    {
        // The DLL is copied into a cockpit-test subfolder of a fresh temp folder, and the kind is
        // expected to be listed as cockpit-test:counter.
        var plugins = TestPaths.NewTempDir("plugins");
        Directory.CreateDirectory(Path.Combine(plugins, "cockpit-test"));
        File.Copy(PluginDll, Path.Combine(plugins, "cockpit-test", "CockpitTestPlugin.dll"));
        try
        {
            using var server = new DalnolorProgram(new() { ["pluginsRoot"] = plugins });
            var kinds = RunningProgram.Json(server.Get("/api/core/plugin-cockpits")).GetProperty("kinds");
            Assert.Contains(kinds.EnumerateArray(), k => k.GetProperty("id").GetString() == "cockpit-test:counter");

            // Creation names the kind without its prefix, and the counter starts at 5.
            var created = RunningProgram.Json(server.Post("/api/core/plugin-cockpits", new { kind = "counter", parameters = new { start = 5 } })).GetProperty("instance");
            var id = created.GetProperty("instanceId").GetString()!;
            var scoped = created.GetProperty("scopedToken").GetString()!;

            // Incrementing 5 by 2 gives cursor 7, and clientOpId comes back unchanged so a caller
            // can match the reply to its operation.
            var input = RunningProgram.Json(server.Post($"/api/core/plugin-cockpits/{id}/input", new { type = "increment", clientOpId = "op1", payload = new { by = 2 } }));
            Assert.Equal(7, input.GetProperty("cursor").GetInt64());
            Assert.Equal("op1", input.GetProperty("clientOpId").GetString());
            // An input type the counter does not know gets 400.
            Assert.Equal(HttpStatusCode.BadRequest, server.Post($"/api/core/plugin-cockpits/{id}/input", new { type = "explode" }).StatusCode);

            using var scopedClient = new HttpClient();
            // Here the scoped token travels as a bearer header, while the WebSocket below carries
            // it in the query string.
            scopedClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", scoped);
            var snapshot = scopedClient.GetAsync(server.Url($"/api/core/plugin-cockpits/{id}/snapshot")).Result;
            Assert.Equal("image/svg+xml; charset=utf-8", snapshot.Content.Headers.ContentType!.ToString());
            // The SVG snapshot holds the count as element text, so ">7<" shows the earlier input
            // was applied.
            Assert.Contains(">7<", snapshot.Content.ReadAsStringAsync().Result);
            // The scoped token is refused with 401 on both the plugin cockpit list and the core
            // cockpit list.
            Assert.Equal(HttpStatusCode.Unauthorized, scopedClient.GetAsync(server.Url("/api/core/plugin-cockpits")).Result.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, scopedClient.GetAsync(server.Url("/api/core/cockpits")).Result.StatusCode);

            using (var ws = WsReader.Connect(server.Port, $"/ws/cockpit-stream/plugin/{id}?token={scoped}&fps=20"))
            {
                Assert.Equal("hello", JsonDocument.Parse(ws.NextText()).RootElement.GetProperty("t").GetString());
                var msg = ws.Next()!.Value;
                Assert.Equal(WebSocketMessageType.Binary, msg.Type);
                Assert.True(CockpitStreamWire.TryParseFrame(msg.Data, out var frame));
                // The frame's stream id is "plugin-" followed by the instance id.
                Assert.Equal("plugin-" + id, frame!.Metadata.StreamId);
                Assert.Contains(">7<", Encoding.UTF8.GetString(frame.Payload));
            }

            // After a successful delete, the same instance must answer 404.
            Assert.Equal(HttpStatusCode.OK, server.Send(HttpMethod.Delete, $"/api/core/plugin-cockpits/{id}").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, server.Get($"/api/core/plugin-cockpits/{id}").StatusCode);
        }
        finally
        {
            // Delete errors are swallowed so cleanup cannot hide the test's own result.
            try { Directory.Delete(plugins, true); } catch { }
        }
    }
}
