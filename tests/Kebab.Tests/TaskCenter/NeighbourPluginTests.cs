/*
 * Runs end-to-end HTTP tests against a running dalnolor program whose Telegram API base points at
 * a separate local server process; one xUnit class fixture shares both with every test.
 * NeighbourApp starts that Telegram server first, then the app with KEBAB_TELEGRAM_API_BASE set to
 * the server's URL, then sets the desk agent to the sdk-echo kind. Sent reads back the messages
 * the server has recorded. Each test drives one plugin's routes and checks the JSON responses, the
 * recorded Telegram messages or a local webhook listener. Because the fixture outlives single
 * tests, Telegram messages are matched by chat id.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Kebab.Tests.Services;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.TaskCenter;

/// <summary>dalnolor pointed at the Telegram Bot API stand-in (stubs/telegram-bot-api), with an SDK echo agent.</summary>
public sealed class NeighbourApp : IDisposable
{
    /// <summary>
    /// The property initializer runs before the constructor body, so the server's URL is ready when
    /// App's environment is built.
    /// </summary>
    public StubProcess Telegram { get; } = new("telegram-bot-api/server.py");
    public DalnolorProgram App { get; }

    public NeighbourApp()
    {
        // Url("") yields the server's base address, so every bot call from the app goes to this
        // local process.
        App = new DalnolorProgram(env: new() { ["KEBAB_TELEGRAM_API_BASE"] = Telegram.Url("") });
        // Makes desk an sdk-echo agent, so a message handed to desk comes back containing its own
        // text, which the reception test relies on.
        App.Send(HttpMethod.Patch, "/api/plugins/agent-composer/agents/desk/sdk", new { kind = "sdk-echo", enabled = true });
    }

    /// <summary>The messages the bots sent to the stand-in.</summary>
    public List<JsonElement> Sent()
    {
        using var http = new HttpClient();
        // Blocks on the request. The result lists everything recorded under "sent" so far,
        // including messages from earlier tests in this class.
        return RunningProgram.Json(http.GetAsync(Telegram.Url("/_stub/sent")).Result).GetProperty("sent").EnumerateArray().ToList();
    }

    public void Dispose()
    {
        // Disposes in reverse order of creation: the app first, then the Telegram process it talks
        // to.
        App.Dispose();
        Telegram.Dispose();
    }
}

/// <summary>Deliveries, reception, notify, overseer-notify, artifact/bulletin and coaching through dalnolor's routes.</summary>
public sealed class NeighbourPluginTests : IClassFixture<NeighbourApp>
{
    readonly NeighbourApp _fx;
    readonly DalnolorProgram _app;

    public NeighbourPluginTests(NeighbourApp fixture)
    {
        _fx = fixture;
        _app = fixture.App;
    }

    static JsonElement Json(HttpResponseMessage res) => RunningProgram.Json(res);

    /// <summary>
    /// Calls the probe every 200 ms until it returns a non-null element, and returns that element.
    /// A null result means "not yet". If nothing arrives within the given seconds (15 by default),
    /// it throws TimeoutException and fails the test.
    /// </summary>
    static JsonElement WaitFor(Func<JsonElement?> probe, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } found) return found;
            Thread.Sleep(200);
        }
        throw new TimeoutException();
    }

    [Fact]
    public void A_website_delivery_gets_an_uploaded_file_and_serves_it()
    {
        // The returned id names both the upload route and the public /deliveries/{id}/ route used
        // below.
        var created = Json(_app.Post("/api/deliveries", new { type = "website", title = "Site", entrypoint = "index.html", sourceAgentName = "desk" }));
        var id = created.GetProperty("id").GetString();
        // Sends a raw text/html body rather than JSON, so it goes through the underlying
        // HttpClient.
        var put = _app.Http.PutAsync(_app.Url($"/api/deliveries/{id}/files/index.html"), new StringContent("<h1>hi site</h1>", Encoding.UTF8, "text/html")).Result;
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);

        // The trailing-slash route serves the entrypoint given at creation. The test checks the
        // exact uploaded text and a Content-Security-Policy header containing sandbox.
        var served = _app.Get($"/deliveries/{id}/");
        Assert.Equal(HttpStatusCode.OK, served.StatusCode);
        Assert.Equal("<h1>hi site</h1>", served.Content.ReadAsStringAsync().Result);
        Assert.Contains("sandbox", served.Headers.GetValues("Content-Security-Policy").Single());
    }

    [Fact]
    public void A_reception_message_reaches_the_agent_and_its_reply_goes_back_to_the_chat()
    {
        _app.Post("/api/plugins/reception/settings", new { enabled = true, agentName = "desk" });
        // A channel whose token the Telegram server refuses is still returned, with Status
        // "error".
        var bad = Json(_app.Post("/api/plugins/reception/channels", new { kind = "telegram", botToken = "bad-token", enabled = false }));
        Assert.Equal("error", bad.GetProperty("channel").GetProperty("Status").GetString());
        // With an accepted token, the channel carries the bot username the server reports.
        var channel = Json(_app.Post("/api/plugins/reception/channels", new { kind = "telegram", botToken = "123:abc", enabled = true })).GetProperty("channel");
        Assert.Equal("stub_bot", channel.GetProperty("BotUsername").GetString());

        using (var http = new HttpClient())
            http.PostAsync(_fx.Telegram.Url("/_stub/updates"), new StringContent("""{"text":"hello desk","chatId":555}""")).Wait();

        // The cast to JsonElement? lets FirstOrDefault return null when no message to "555" exists
        // yet, so WaitFor keeps polling.
        var reply = WaitFor(() => _fx.Sent().Where(s => s.GetProperty("chat_id").GetString() == "555").Cast<JsonElement?>().FirstOrDefault());
        Assert.Contains("hello desk", reply.GetProperty("text").GetString());
        var log = Json(_app.Get("/api/plugins/reception/state")).GetProperty("log");
        // The reception state log must hold an inbound entry marked ok.
        Assert.Contains(log.EnumerateArray(), e => e.GetProperty("direction").GetString() == "in" && e.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void Notify_sends_polls_pages_filters_and_clears_its_history()
    {
        const string N = "/api/plugins/notify";
        using var hook = new System.Net.HttpListener();
        // The listener takes a free local port and stands in as the webhook target set in the
        // notify settings.
        var hookPort = TestPaths.FreePort();
        hook.Prefixes.Add($"http://127.0.0.1:{hookPort}/");
        hook.Start();
        // Starts waiting for the first request before any send, so the webhook call from job 1 is
        // captured.
        var received = hook.GetContextAsync();
        _app.Post(N + "/settings", new { webhook = true, webhookUrl = $"http://127.0.0.1:{hookPort}/hook", telegram = true, botToken = "123:abc", chatId = "777" });

        Assert.Equal(HttpStatusCode.BadRequest, _app.Post(N + "/send", new { title = "x", url = "javascript:alert(1)" }).StatusCode);
        // The cursor is read after the refused send and before any accepted one. Polling with
        // since=cursor later must return exactly jobs 1 to 3, in order.
        var cursor = Json(_app.Get(N + "/poll")).GetProperty("cursor").GetInt64();
        // Attaches the reply, so the webhook request for job 1 gets a 204 and the send reports the
        // webhook channel as "ok".
        Respond(received);
        var first = Json(_app.Post(N + "/send", new { title = "job 1", body = "done", level = "ok", actions = new[] { new { label = "Open", url = "/deliveries/x/" } } }));
        var channels = first.GetProperty("channels");
        Assert.Equal("ok", channels.GetProperty("webhook").GetString());
        Assert.Equal("ok", channels.GetProperty("telegram").GetString());
        Assert.Contains(_fx.Sent(), s => s.GetProperty("chat_id").GetString() == "777" && s.GetProperty("text").GetString()!.Contains("job 1"));
        hook.Stop();
        // With both channels off, jobs 2 and 3 reach only the stored history, not the webhook or
        // Telegram.
        _app.Post(N + "/settings", new { webhook = false, telegram = false });
        _app.Post(N + "/send", new { title = "job 2", body = "broke", level = "error" });
        _app.Post(N + "/send", new { title = "job 3", body = "done" });

        var polled = Json(_app.Get($"{N}/poll?since={cursor}")).GetProperty("items");
        Assert.Equal(new[] { "job 1", "job 2", "job 3" }, polled.EnumerateArray().Select(i => i.GetProperty("title").GetString()));
        // History lists newest first, so page 1 of size 2 holds job 3 and job 2, plus a before
        // value. Passing that value with page 2 yields job 1.
        var page = Json(_app.Get(N + "/history?page=1&pageSize=2"));
        Assert.Equal(new[] { "job 3", "job 2" }, page.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("title").GetString()));
        Assert.Equal("job 1", Json(_app.Get($"{N}/history?page=2&pageSize=2&before={page.GetProperty("before").GetInt64()}")).GetProperty("items")[0].GetProperty("title").GetString());
        // types=error matches job 2, the only send with level "error". q=job%203 is a text search
        // that finds job 3.
        Assert.Equal("job 2", Json(_app.Get(N + "/history?types=error")).GetProperty("items")[0].GetProperty("title").GetString());
        Assert.Equal("job 3", Json(_app.Get(N + "/history?q=job%203")).GetProperty("items")[0].GetProperty("title").GetString());

        // Clear reports the three removed entries, and the history total then drops to 0.
        Assert.Equal(3, Json(_app.Post(N + "/clear")).GetProperty("cleared").GetInt32());
        Assert.Equal(0, Json(_app.Get(N + "/history")).GetProperty("total").GetInt32());
    }

    /// <summary>
    /// The continuation runs once a request arrives. It answers with 204 and closes the response.
    /// </summary>
    static void Respond(Task<HttpListenerContext> pending) => pending.ContinueWith(t =>
    {
        t.Result.Response.StatusCode = 204;
        t.Result.Response.Close();
    });

    [Fact]
    public void Overseer_notify_test_sends_to_the_owner_chat()
    {
        // Before settings are saved, the test route reports ok false.
        Assert.False(Json(_app.Post("/api/plugins/overseer-notify/test")).GetProperty("ok").GetBoolean());
        _app.Post("/api/plugins/overseer-notify/settings", new { enabled = true, botToken = "123:abc", chatId = "888" });
        Assert.True(Json(_app.Post("/api/plugins/overseer-notify/test")).GetProperty("ok").GetBoolean());
        // Single requires exactly one recorded message to chat 888.
        var sent = _fx.Sent().Single(s => s.GetProperty("chat_id").GetString() == "888");
        Assert.Equal("Markdown", sent.GetProperty("parse_mode").GetString());
    }

    [Fact]
    public void Artifact_and_bulletin_topics_take_replies_and_a_webpage_topic_is_served_through_the_proxy()
    {
        const string A = "/api/plugins/artifact";
        // A topic created with markdown gets an id, which both the artifact and bulletin routes
        // accept.
        var topic = Json(_app.Post(A + "/topics", new { title = "Plan", md = "# Plan" })).GetProperty("topic");
        var id = topic.GetProperty("id").GetString();
        var replied = Json(_app.Post($"{A}/topics/{id}/replies", new { md = "looks good" }));
        Assert.Equal("looks good", replied.GetProperty("reply").GetProperty("md").GetString());
        // The older bulletin address reads the same topics.
        Assert.Equal("Plan", Json(_app.Get($"/api/plugins/bulletin/topics/{id}")).GetProperty("topic").GetProperty("title").GetString());

        // A folder under DataDir/bulletin/templates holding an index.html is enough for its name
        // to appear in the template list.
        var templatesDir = Path.Combine(_app.DataDir, "bulletin", "templates", "starter");
        Directory.CreateDirectory(templatesDir);
        File.WriteAllText(Path.Combine(templatesDir, "index.html"), "<p>starter</p>");
        var templates = Json(_app.Get("/api/plugins/bulletin/templates")).GetProperty("templates");
        Assert.Contains("starter", templates.GetRawText());

        // A page topic registered without a port or start command. Once its server starts, the
        // proxy serves a page containing the title as an h1.
        var web = Json(_app.Post(A + "/register-webpage", new { title = "Web", type = "page" })).GetProperty("topic");
        var webId = web.GetProperty("id").GetString();
        Assert.True(Json(_app.Post($"{A}/topics/{webId}/server/start")).GetProperty("ok").GetBoolean());
        try
        {
            var page = WaitFor(() =>
            {
                var res = _app.Get($"{A}/topics/{webId}/server/proxy/");
                // Wraps the body string in a JsonElement so WaitFor's nullable result can carry
                // it. A non-OK status means the server is not ready yet.
                return res.StatusCode == HttpStatusCode.OK ? JsonSerializer.SerializeToElement(res.Content.ReadAsStringAsync().Result) : null;
            });
            Assert.Contains("<h1>Web</h1>", page.GetString());
        }
        finally { _app.Post($"{A}/topics/{webId}/server/stop"); }

        // A page with its own start command runs it and is served through the proxy too, without
        // the user's credentials (this server answers with the request it got).
        var port = TestPaths.FreePort();
        var echo = Path.Combine(_app.DataDir, "echo_request.py");
        // The script answers every GET with its own request line and headers, so the test can see
        // exactly what the proxy forwarded.
        File.WriteAllText(echo, "import http.server, sys\nclass H(http.server.BaseHTTPRequestHandler):\n    def do_GET(self):\n"
            + "        body = (self.requestline + '\\n' + str(self.headers)).encode()\n        self.send_response(200); self.end_headers(); self.wfile.write(body)\n"
            + "http.server.HTTPServer(('127.0.0.1', int(sys.argv[1])), H).serve_forever()\n");
        var own = Json(_app.Post(A + "/register-webpage", new { title = "Own", type = "page", port, startCommand = $"python3 {echo} {port}" })).GetProperty("topic");
        var ownId = own.GetProperty("id").GetString();
        // Given a startCommand, start reports mode "startCommand".
        Assert.Equal("startCommand", Json(_app.Post($"{A}/topics/{ownId}/server/start")).GetProperty("mode").GetString());
        try
        {
            var request = WaitFor(() =>
            {
                // The app token goes in the query string. The forwarded request line must read
                // "GET /page?q=1", so the proxy drops its route prefix and the token while keeping
                // other parameters.
                var res = _app.Get($"{A}/topics/{ownId}/server/proxy/page?token={_app.Token}&q=1");
                return res.StatusCode == HttpStatusCode.OK ? JsonSerializer.SerializeToElement(res.Content.ReadAsStringAsync().Result) : null;
            }).GetString();
            Assert.StartsWith("GET /page?q=1 ", request);
            Assert.DoesNotContain(_app.Token, request);
        }
        finally { _app.Post($"{A}/topics/{ownId}/server/stop"); }
    }

    [Fact]
    public void Coaching_keeps_books_and_coaches_and_previews_a_coach_prompt()
    {
        const string C = "/api/plugins/coaching";
        // A book id containing "../" is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, _app.Post(C + "/books", new { id = "../escape", title = "x" }).StatusCode);
        _app.Post(C + "/books", new { id = "tdd", title = "TDD", content = "# Red, green" });
        Assert.Equal("# Red, green", Json(_app.Get(C + "/books/tdd")).GetProperty("markdown").GetString());
        _app.Post(C + "/coaches", new { id = "c1", name = "Kent", bookIds = new[] { "tdd" } });
        // A body of the wrong shape is refused and leaves the coach as it was.
        Assert.Equal(HttpStatusCode.BadRequest, _app.Post(C + "/coaches/c1", new { name = 5 }).StatusCode);

        var prompt = Json(_app.Post(C + "/coaches/c1/prompt-preview")).GetProperty("prompt").GetString();
        // The preview has a fixed layout: the coach line, then "Books:" and one indented dash line
        // per book id.
        Assert.Equal("Coach: Kent\nBooks:\n  - tdd\n", prompt);
        var state = Json(_app.Get(C + "/state"));
        // State lists the saved books, with tdd first.
        Assert.Equal("tdd", state.GetProperty("books")[0].GetProperty("id").GetString());
    }
}
