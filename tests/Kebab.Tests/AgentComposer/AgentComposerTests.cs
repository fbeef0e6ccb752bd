/*
 * Drives the agent composer plugin and the agent plugins beside it end to end over HTTP, against
 * one dalnolor that also runs its ASP.NET port. AgentComposerHost is an xUnit class fixture, so
 * every test in AgentComposerTests talks to the same process. Each test uses its own agent names
 * so that threads, queues and events left by one test are not read by another. Small helpers shape
 * the calls: Ok parses a response into JSON, UseEcho makes an agent answer through the echo SDK
 * inside the request, and Launch opens a bash terminal bound to an agent whose screen Tui reads
 * back. The last test checks the rendered page in a headless chromium that HeadlessChromium drives
 * over the DevTools protocol.
 */
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Kebab.Shared.AgentComposer;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.AgentComposer;

/// <summary>One dalnolor with the ASP.NET port on, shared by the agent composer tests.</summary>
public sealed class AgentComposerHost : IDisposable
{
    /// <summary>
    /// Built once when xUnit creates the fixture and disposed after the class's last test, so
    /// terminals that any test launches stay in this one process until then.
    /// </summary>
    public DalnolorProgram Dalnolor { get; } = DalnolorProgram.WithAspNet(new() { ["brokerEmptyExitMs"] = 1000 });
    public int AspNetPort => Dalnolor.AspNetPort;
    public HttpClient AspNet => Dalnolor.AspNet;

    public void Dispose() => Dalnolor.Dispose();
}

public sealed class AgentComposerTests : IClassFixture<AgentComposerHost>
{
    /// <summary>
    /// Every composer route starts with this prefix, and the same paths answer on the main port
    /// through D and on the ASP.NET port through _host.AspNet.
    /// </summary>
    private const string Api = "/api/plugins/agent-composer/";
    private readonly AgentComposerHost _host;
    /// <summary>
    /// Requests through DalnolorProgram are accepted, while a bare HttpClient against the same URL
    /// gets 401, as the first test asserts.
    /// </summary>
    private DalnolorProgram D => _host.Dalnolor;

    public AgentComposerTests(AgentComposerHost host) => _host = host;

    private static JsonElement Ok(HttpResponseMessage res) => RunningProgram.Ok(res);

    /// <summary>
    /// Blocks on .Result, so the response is complete before any assertion reads it.
    /// </summary>
    private JsonElement AspGet(string path) => Ok(_host.AspNet.GetAsync(path).Result);

    /// <summary>
    /// Sends the body as UTF-8 JSON and returns the raw response, so callers can assert a status
    /// code such as 400 instead of parsing.
    /// </summary>
    private HttpResponseMessage AspPost(string path, object body) =>
        _host.AspNet.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;

    /// <summary>
    /// After this PATCH, chat deliveries to the agent are answered with the
    /// KEBAB_AGENT_COMPOSER_ECHO line followed by the sent text.
    /// </summary>
    private void UseEcho(string agent) =>
        Ok(D.Send(HttpMethod.Patch, Api + $"agents/{agent}/sdk", new { enabled = true, kind = "sdk-echo" }));

    /// <summary>Starts a shell terminal for the agent through the composer's launch route.</summary>
    private string Launch(string agent, string script)
    {
        // The script sets what the terminal shows: exec cat repeats each typed line back, and exec
        // sleep 120 keeps the terminal open without printing anything.
        var launched = Ok(D.Post(Api + $"agents/{agent}/launch", new { kind = "codex", command = new[] { "bash", "-c", script }, workdir = Path.GetTempPath() }));
        var id = launched.GetProperty("id").GetString()!;
        // The launch answer carries the id twice, and the match shows that the agent's transport
        // binding points at the new terminal.
        Assert.Equal(id, launched.GetProperty("transportBinding").GetProperty("terminalId").GetString());
        return id;
    }

    /// <summary>
    /// Reads the terminal's current screen text, which the tests search for the lines they expect.
    /// </summary>
    private string Tui(string terminalId) => Ok(D.Get($"/api/ai/terminal/{terminalId}/tui")).GetProperty("tui").GetString()!;

    [Fact]
    public void StateAgentsAndSettingsAnswerOnBothPorts()
    {
        // On the main port, state, agents and settings must each carry their top-level key.
        var state = Ok(D.Get(Api + "state"));
        Assert.True(state.TryGetProperty("loops", out _));
        Assert.True(state.TryGetProperty("agentTypes", out _));
        Assert.True(Ok(D.Get(Api + "agents")).TryGetProperty("agents", out _));
        Assert.True(Ok(D.Get(Api + "settings")).TryGetProperty("messageTemplate", out _));

        // The ASP.NET port's state carries chatSummaries, and its settings nest the default agent
        // kind, which must be codex.
        var web = AspGet(Api + "state");
        Assert.True(web.TryGetProperty("chatSummaries", out _));
        Assert.True(AspGet(Api + "agents").TryGetProperty("agents", out _));
        Assert.Equal("codex", AspGet(Api + "settings").GetProperty("settings").GetProperty("defaultAgent").GetProperty("kind").GetString());
        // A new HttpClient sends no credentials, so the main port must refuse it with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, new HttpClient().GetAsync(D.Url(Api + "state")).Result.StatusCode);
    }

    [Fact]
    public void EchoSdkAgentAnswersChatAndTalkAndTheChatExportsAsMarkdown()
    {
        UseEcho("echo-a");
        var sdk = Ok(D.Get(Api + "agents/echo-a/sdk"));
        Assert.Contains("sdk-echo", sdk.ToString());

        // delivery.success is already true in the post's answer because the echo SDK replies
        // within the same request.
        var posted = Ok(D.Post(Api + "agents/echo-a/chat/messages", new { text = "hello composer" }));
        Assert.True(posted.GetProperty("delivery").GetProperty("success").GetBoolean());

        var messages = Ok(D.Get(Api + "agents/echo-a/chat")).GetProperty("thread").GetProperty("messages").EnumerateArray().ToList();
        Assert.Equal(new[] { "user", "assistant" }, messages.Select(m => m.GetProperty("role").GetString()));
        // The echo reply holds three lines: the marker, the user text, and an attachments= line
        // that stays empty because nothing was attached.
        Assert.Equal("KEBAB_AGENT_COMPOSER_ECHO\nhello composer\nattachments=", messages[1].GetProperty("text").GetString());

        // text, as agent-api's api.sendMessage posts it (message and md are read too).
        var talk = Ok(D.Post(Api + "agents/talk", new { agentName = "echo-a", text = "talking" }));
        // Matched with StartsWith because the echo reply goes on after the text, for example with
        // its attachments line.
        Assert.StartsWith("KEBAB_AGENT_COMPOSER_ECHO\ntalking", talk.GetProperty("delivery").GetProperty("response").GetString());

        // The ASP.NET port's chat route reads the same thread.
        Assert.Equal(2, AspGet(Api + "agents/echo-a/chat").GetProperty("thread").GetProperty("messages").GetArrayLength());

        // Not passed through Ok, because the body is markdown and not JSON.
        var export = D.Get(Api + "agents/echo-a/chat/export");
        Assert.Equal("text/markdown", export.Content.Headers.ContentType!.MediaType);
        var md = export.Content.ReadAsStringAsync().Result;
        Assert.Contains("# Agent conversation — echo-a", md);
        Assert.Contains("hello composer", md);
    }

    [Fact]
    public void ARepostedClientMessageIdIsNotDeliveredTwice()
    {
        UseEcho("echo-dup");
        // clientMessageId is the key that catches a repost: the first c-1 post is delivered, the
        // repost comes back as duplicate and alreadyDelivered, and the thread still holds only the
        // one user and assistant pair.
        var first = Ok(D.Post(Api + "agents/echo-dup/chat/messages", new { text = "once", clientMessageId = "c-1" }));
        Assert.False(first.GetProperty("duplicate").GetBoolean());
        var again = Ok(D.Post(Api + "agents/echo-dup/chat/messages", new { text = "once", clientMessageId = "c-1" }));
        Assert.True(again.GetProperty("duplicate").GetBoolean());
        Assert.True(again.GetProperty("alreadyDelivered").GetBoolean());
        Assert.Equal(2, Ok(D.Get(Api + "agents/echo-dup/chat")).GetProperty("thread").GetProperty("messages").GetArrayLength());

        // A repost while the first delivery is still typing into a terminal is not delivered again.
        var id = Launch("dup-term", "exec sleep 120");
        // The first post runs on a pool thread because typing takes time, and the 500 ms sleep
        // lets it start before a repost with the same c-2 id arrives. That repost must come back
        // as duplicate, while the first post still reports that it was not a duplicate.
        var slow = Task.Run(() => Ok(D.Post(Api + "agents/dup-term/chat/messages", new { text = "typed-once", clientMessageId = "c-2" })));
        Thread.Sleep(500);
        Assert.True(Ok(D.Post(Api + "agents/dup-term/chat/messages", new { text = "typed-once", clientMessageId = "c-2" })).GetProperty("duplicate").GetBoolean());
        Assert.False(slow.Result.GetProperty("duplicate").GetBoolean());
        // Two seconds are allowed for the typing to reach the screen, and then typed-once must
        // appear there exactly once.
        Thread.Sleep(2000);
        Assert.Single(Regex.Matches(Tui(id), "typed-once"));
    }

    [Fact]
    public void AnAgentRepliesIntoItsChatAndAiCallersMustNameThemselves()
    {
        var reply = new { senderName = "replier", reason = "answer", markdown = "done!", source = new { pluginId = "agent", function = "reply" } };
        // The same markdown posted without senderName and reason is refused with 400 on the ai/
        // route.
        Assert.Equal(HttpStatusCode.BadRequest, D.Post(Api + "ai/agents/replier/chat/reply", new { markdown = "done!" }).StatusCode);
        Ok(D.Post(Api + "ai/agents/replier/chat/reply", reply));
        // Progress goes into a separate progress list, so the thread below holds only the reply.
        Ok(D.Post(Api + "ai/agents/replier/chat/progress", new { senderName = "replier", reason = "busy", markdown = "doing X" }));
        var chat = Ok(D.Get(Api + "agents/replier/chat"));
        var message = Assert.Single(chat.GetProperty("thread").GetProperty("messages").EnumerateArray());
        Assert.Equal(("assistant", "done!"), (message.GetProperty("role").GetString(), message.GetProperty("text").GetString()));
        Assert.Equal("doing X", chat.GetProperty("progress")[0].GetProperty("text").GetString());
    }

    [Fact]
    public void AMessageWithoutTextIsRefused()
    {
        UseEcho("echo-empty");
        // Empty text is refused with 400 on the chat route, on talk through its message field and
        // on the ASP.NET port, and none of these attempts leaves a message in the thread.
        Assert.Equal(HttpStatusCode.BadRequest, D.Post(Api + "agents/echo-empty/chat/messages", new { text = "" }).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, D.Post(Api + "agents/talk", new { agentName = "echo-empty", message = "" }).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, AspPost(Api + "agents/echo-empty/chat/messages", new { text = "" }).StatusCode);
        Assert.False(Ok(D.Get(Api + "agents/echo-empty/chat")).GetProperty("thread").GetProperty("messages").EnumerateArray().Any());
    }

    [Fact]
    public void SdkConfigRefusesUnknownKindsAndNeverEchoesTheKey()
    {
        // An unknown kind is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest,
            D.Send(HttpMethod.Patch, Api + "agents/sdk-x/sdk", new { enabled = true, kind = "sdk-nosuch" }).StatusCode);
        var set = D.Send(HttpMethod.Patch, Api + "agents/sdk-x/sdk", new { enabled = true, kind = "sdk-echo", apiKey = "secret-key-1234" });
        var text = set.Content.ReadAsStringAsync().Result;
        Assert.Equal(HttpStatusCode.OK, set.StatusCode);
        // The key is accepted, but the response must not contain it; the GET below reports only
        // apiKeyConfigured.
        Assert.DoesNotContain("secret-key-1234", text);
        Assert.True(Ok(D.Get(Api + "agents/sdk-x/sdk")).GetProperty("sdk").GetProperty("apiKeyConfigured").GetBoolean());
        // Delete reports removed true the first time and false the second time, so a repeated
        // delete is answered rather than failed.
        Assert.True(Ok(D.Send(HttpMethod.Delete, Api + "agents/sdk-x/sdk")).GetProperty("removed").GetBoolean());
        Assert.False(Ok(D.Send(HttpMethod.Delete, Api + "agents/sdk-x/sdk")).GetProperty("removed").GetBoolean());
    }

    [Fact]
    public void AFocusedAgentHearsOnlyItsContact()
    {
        UseEcho("focused");
        // With boss as the contact, a talk from any other sender gets verdict blocked_focus and
        // the contact's name, while boss's own message is delivered.
        Ok(D.Send(HttpMethod.Patch, Api + "agents/focused/focus", new { enabled = true, contactAgentName = "boss" }));
        var blocked = Ok(D.Post(Api + "agents/talk", new { agentName = "focused", senderName = "other", message = "psst" })).GetProperty("delivery");
        Assert.Equal("blocked_focus", blocked.GetProperty("verdict").GetString());
        Assert.Equal("boss", blocked.GetProperty("contactAgentName").GetString());
        var heard = Ok(D.Post(Api + "agents/talk", new { agentName = "focused", senderName = "boss", message = "go" })).GetProperty("delivery");
        Assert.True(heard.GetProperty("success").GetBoolean());
    }

    [Fact]
    public void LaunchOpensABrokerTerminalBoundToTheAgentAndClassifyStateReadsIt()
    {
        // bash expands $((6*7)), so launched-42 appears only if the script really ran, and not
        // merely because the command line was echoed.
        var id = Launch("shell-agent", "echo launched-$((6*7)); exec sleep 120");
        var terminal = Ok(D.Get(Api + "agents/shell-agent/terminal")).GetProperty("terminal");
        Assert.Equal(id, terminal.GetProperty("id").GetString());
        // Tui(id) is passed as the failure message, so a timeout shows what the screen held.
        Assert.True(Wait.Until(() => Tui(id).Contains("launched-42")), Tui(id));

        // A hyphenated binary is named by its own name, not by a part that names another agent.
        Assert.Equal("hermes", AgentUtilities.DetectKindByProcessTree(["bash", "/usr/local/bin/hermes-agent --model x"]));
        Assert.Equal("", AgentUtilities.DetectKindByProcessTree(["ssh-agent -s"]));

        // A screen that holds only the echoed line above a silent sleep is classified unknown,
        // with an empty input buffer.
        var state = Ok(D.Post(Api + "classify-state", new { tailText = Tui(id), agentKind = "codex" }));
        Assert.Equal("unknown", state.GetProperty("state").GetString());
        Assert.False(state.GetProperty("bufferOccupied").GetBoolean());

        // agents/ensure finds the launched terminal and binds it as a runtime agent.
        var ensured = Ok(AspPost(Api + "agents/ensure", new { name = "shell-agent" }));
        Assert.False(ensured.GetProperty("created").GetBoolean());
        Assert.Contains(AspGet(Api + "state").GetProperty("agents").EnumerateArray(),
            a => a.GetProperty("name").GetString() == "shell-agent" && a.GetProperty("href").GetString() == "/?terminalId=" + id);
    }

    [Fact]
    public void AwaitingSendQueueIsFilledFlushedIntoTheTerminalAndLeavesAnEvent()
    {
        var id = Launch("queue-agent", "exec cat");
        // The server fills in the agent's current terminal id on each queued entry.
        var queued = Ok(D.Send(HttpMethod.Patch, Api + "agents/queue-agent/awaiting-send", new { queue = new[] { new { message = "queued-line" } } }));
        Assert.Equal(id, queued.GetProperty("messages")[0].GetProperty("terminalId").GetString());
        Assert.Equal(1, Ok(D.Get(Api + "agents/queue-agent/awaiting-send")).GetProperty("pending").GetInt32());
        // Server-owned fields cannot be written by a client.
        Assert.Equal(HttpStatusCode.BadRequest,
            D.Send(HttpMethod.Patch, Api + "agents/queue-agent/awaiting-send", new { state = "inflight" }).StatusCode);

        // Flush sends the one pending message into the terminal, leaving flushed 1 and queued 0,
        // and exec cat then shows the line on screen.
        var flushed = Ok(D.Post(Api + "agents/queue-agent/awaiting-send/flush", new { }));
        Assert.Equal(1, flushed.GetProperty("flushed").GetInt32());
        Assert.Equal(0, flushed.GetProperty("queued").GetInt32());
        Assert.True(Wait.Until(() => Tui(id).Contains("queued-line")), Tui(id));

        var events = Ok(D.Get(Api + "agents/queue-agent/events")).GetProperty("events");
        // The flush leaves a delivery event with reason delivered, and deleting the events resets
        // the count to zero.
        Assert.Contains(events.EnumerateArray(), e => e.GetProperty("type").GetString() == "delivery" && e.GetProperty("reason").GetString() == "delivered");
        Ok(D.Send(HttpMethod.Delete, Api + "agents/queue-agent/events"));
        Assert.Equal(0, Ok(D.Get(Api + "agents/queue-agent/events")).GetProperty("count").GetInt32());
    }

    [Fact]
    public void ABroadcastReachesTheAgentsTerminal()
    {
        // A human broadcast may leave senderName and reason empty.
        var id = Launch("cast-agent", "exec cat");
        // The broadcast text goes in the md field, and each delivery names the terminal it reached
        // in debug.terminalId.
        var sent = Ok(D.Post(Api + "agents/broadcast", new { md = "broadcast-line" })).GetProperty("deliveries");
        Assert.Contains(sent.EnumerateArray(), d => d.GetProperty("debug").GetProperty("terminalId").GetString() == id && d.GetProperty("success").GetBoolean());
        Assert.True(Wait.Until(() => Tui(id).Contains("broadcast-line")), Tui(id));
    }

    [Fact]
    public void LoopsIipJobsAndScheduledMessagesAreCreatedToggledAndDeleted()
    {
        // A new loop starts disabled and stays so until it is toggled on.
        var loop = Ok(D.Post(Api + "loops", new { id = "loop-1", targetAgentName = "x", message = "keep going" })).GetProperty("loop");
        Assert.False(loop.GetProperty("enabled").GetBoolean());
        Assert.True(Ok(D.Post(Api + "loops/loop-1/toggle", new { enabled = true })).GetProperty("loop").GetProperty("enabled").GetBoolean());
        Assert.Contains(Ok(D.Get(Api + "state")).GetProperty("loops").EnumerateArray(), l => l.GetProperty("id").GetString() == "loop-1");
        // An AI caller may not close a loop that is not AI-closable.
        Ok(D.Send(HttpMethod.Patch, Api + "loops/loop-1", new { aiClosable = false }));
        // AI calls to the ai/ routes carry senderName and reason, and still get 403 here.
        Assert.Equal(HttpStatusCode.Forbidden, D.Send(HttpMethod.Delete, Api + "ai/loops/loop-1", new { senderName = "a", reason = "r" }).StatusCode);
        // Nor may it first make the loop AI-closable, or replace it.
        D.Send(HttpMethod.Patch, Api + "ai/loops/loop-1", new { senderName = "a", reason = "r", aiClosable = true });
        Assert.Equal(HttpStatusCode.Forbidden, D.Send(HttpMethod.Delete, Api + "ai/loops/loop-1", new { senderName = "a", reason = "r" }).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, D.Post(Api + "ai/loops", new { id = "loop-1", senderName = "a", reason = "r" }).StatusCode);
        // The human route may delete the loop, and toggling it afterwards returns 404.
        Ok(D.Send(HttpMethod.Delete, Api + "loops/loop-1"));
        Assert.Equal(HttpStatusCode.NotFound, D.Post(Api + "loops/loop-1/toggle", new { enabled = false }).StatusCode);

        Ok(D.Post(Api + "iip", new { id = "iip-1", agentName = "x", customPrompt = "status?" }));
        // The PATCH field prompt updates customPrompt, and preview returns that prompt text.
        Assert.Equal("status!", Ok(D.Send(HttpMethod.Patch, Api + "iip/iip-1", new { prompt = "status!" })).GetProperty("iip").GetProperty("customPrompt").GetString());
        Assert.Equal("status!", Ok(D.Post(Api + "iip/iip-1/preview", new { })).GetProperty("preview").GetString());
        Ok(D.Send(HttpMethod.Delete, Api + "iip/iip-1"));

        // sendAt lies far ahead, so the message stays scheduled while the test patches and deletes
        // it.
        Ok(D.Post(Api + "scheduled-messages", new { id = "sched-1", message = "later", sendAt = "2030-01-01T00:00:00Z", agentNames = new[] { "x" } }));
        Assert.Equal("sooner", Ok(D.Send(HttpMethod.Patch, Api + "scheduled-messages/sched-1", new { message = "sooner" })).GetProperty("scheduled").GetProperty("message").GetString());
        Assert.Contains(Ok(D.Get(Api + "state")).GetProperty("scheduledMessages").EnumerateArray(), s => s.GetProperty("id").GetString() == "sched-1");
        Ok(D.Send(HttpMethod.Delete, Api + "scheduled-messages/sched-1"));
        Assert.DoesNotContain(Ok(D.Get(Api + "state")).GetProperty("scheduledMessages").EnumerateArray(), s => s.GetProperty("id").GetString() == "sched-1");
    }

    [Fact]
    public void AnAutomataBindingRunsItsScriptOnceAgainstTheAgentsTerminal()
    {
        // The fault banner is printed first and then pushed up by twenty lines from seq, so it
        // sits above the live lines that the healer checks.
        var id = Launch("auto-agent", "echo 'API Error: 500'; seq 20; echo auto-screen; exec sleep 120");
        // Waits for the last echoed line, so the screen is complete before the script reads it.
        Assert.True(Wait.Until(() => Tui(id).Contains("auto-screen")));
        // The folder name probe is the plugin name that the binding and the run refer to.
        var dir = Path.Combine(D.Home, "plugins", "automata", "probe");
        Directory.CreateDirectory(dir);
        // The export calls the kebab object's state(), log() and readTui(), and returns those
        // results together with the word from the binding's config, so each one can be checked.
        File.WriteAllText(Path.Combine(dir, "main.js"),
            "exports.look = function (arg) { var st = kebab.state(); kebab.log('seen'); " +
            "return { agent: arg.agent, found: st.found, terminal: st.terminalId, screen: kebab.readTui().indexOf('auto-screen') >= 0, word: arg.config.word }; };");

        // Created disabled; the run route below triggers it explicitly.
        Ok(D.Post(Api + "automata/bindings", new { id = "bind-1", agentName = "auto-agent", plugin = "probe", func = "look", enabled = false, config = new { word = "hi" } }));
        var run = Ok(D.Post(Api + "automata/bindings/bind-1/run", new { }));
        // The run returns the export's return value as a JSON string, which is parsed here.
        var result = JsonDocument.Parse(run.GetProperty("result").GetString()!).RootElement;
        Assert.Equal("auto-agent", result.GetProperty("agent").GetString());
        Assert.True(result.GetProperty("found").GetBoolean());
        Assert.Equal(id, result.GetProperty("terminal").GetString());
        Assert.True(result.GetProperty("screen").GetBoolean());
        Assert.Equal("hi", result.GetProperty("word").GetString());

        // The official healer looks at the live lines only: a fault banner scrolled above them is left alone.
        var heal = Ok(D.Post(Api + "automata/run", new { plugin = "broken-process", func = "heal", agentName = "auto-agent" }));
        Assert.Contains("healthy", heal.GetProperty("result").GetString());

        // An export that does not exist fails the run instead of answering.
        Assert.False(D.Post(Api + "automata/run", new { plugin = "probe", func = "nosuch", agentName = "auto-agent" }).IsSuccessStatusCode);
        Ok(D.Send(HttpMethod.Delete, Api + "automata/bindings/bind-1"));
        Assert.DoesNotContain(Ok(D.Get(Api + "automata/state")).GetProperty("bindings").EnumerateArray(), b => b.GetProperty("id").GetString() == "bind-1");
    }

    [Fact]
    public void AgentApiScriptIsCreatedStartedRunDispatchedAndStopped()
    {
        const string P = "/api/plugins/agent-api/";
        // The script logs booted while it loads and registers ping, whose handler computes 1 + 1
        // in JS, so pong 2 shows that the handler ran.
        var script = Ok(D.Post(P + "scripts", new { name = "pet", code = "console.log('booted'); api.use('ping', function (req) { return { pong: 1 + 1 }; });" })).GetProperty("script");
        var sid = script.GetProperty("id").GetString()!;
        Assert.Equal("running", Ok(D.Post(P + $"scripts/{sid}/start", new { })).GetProperty("script").GetProperty("status").GetString());
        // run returns the console output that was captured, and booted is the first line.
        var run = Ok(D.Post(P + $"run/{sid}", new { }));
        Assert.Equal("booted", run.GetProperty("logs")[0].GetString());
        Assert.Equal(2, Ok(D.Post(P + $"run/{sid}/dispatch/ping", new { })).GetProperty("handlerResult").GetProperty("pong").GetInt32());
        Assert.Equal("stopped", Ok(D.Post(P + $"scripts/{sid}/stop", new { })).GetProperty("script").GetProperty("status").GetString());
        // A deleted script's routes are gone with it.
        D.Send(HttpMethod.Delete, P + $"scripts/{sid}");
        // After the delete, a dispatch to the old id and a run of an id that never existed both
        // return 404.
        Assert.Equal(HttpStatusCode.NotFound, D.Post(P + $"run/{sid}/dispatch/ping", new { }).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, D.Post(P + "run/nosuch", new { }).StatusCode);

        // api.sendMessage with its two documented arguments (sender and reason take their defaults).
        UseEcho("api-echo");
        // The logged body is the delivery's JSON text, so the reply's newline appears there as an
        // escaped \n, which the C# "\\n" matches.
        var sender = Ok(D.Post(P + "scripts", new { name = "sender", code = "console.log(api.sendMessage('api-echo', 'two args').body);" })).GetProperty("script");
        var sent = Ok(D.Post(P + $"run/{sender.GetProperty("id").GetString()}", new { })).GetProperty("logs")[0].GetString()!;
        Assert.Contains("KEBAB_AGENT_COMPOSER_ECHO\\ntwo args", sent);

        // api.sendMessageAndWait reads the agent's terminal through the token-guarded routes.
        Launch("wait-agent", "exec cat");
        // Waits up to 3000 ms; cat repeats wait-line on the screen, and the reply's anchorFound
        // must be true.
        var waiter = Ok(D.Post(P + "scripts", new { name = "waiter", code = "console.log(JSON.stringify(api.sendMessageAndWait('wait-agent', 'wait-line', null, null, 3000).reply));" })).GetProperty("script");
        var reply = JsonDocument.Parse(Ok(D.Post(P + $"run/{waiter.GetProperty("id").GetString()}", new { })).GetProperty("logs")[0].GetString()!).RootElement;
        Assert.True(reply.GetProperty("anchorFound").GetBoolean(), reply.ToString());
    }

    [Fact]
    public void SendLogAndOperationHistoryRecordAndRead()
    {
        const string L = "/api/plugins/agent-send-log/";
        // Two entries for different agents; filtering by agentName=log-a must return only the
        // first.
        Ok(D.Post(L + "append", new { entry = new { agentName = "log-a", senderName = "me", text = "one" } }));
        Ok(D.Post(L + "append", new { entry = new { agentName = "log-b", senderName = "me", text = "two" } }));
        var history = Ok(D.Get(L + "history?agentName=log-a")).GetProperty("log");
        Assert.Equal("one", Assert.Single(history.EnumerateArray()).GetProperty("text").GetString());
        // A body without an entry object is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, D.Post(L + "append", new { text = "no entry" }).StatusCode);
        // The composer's own deliveries are found by their sender too.
        UseEcho("log-echo");
        // A talk through the composer is also written to the send log, where the senderName filter
        // finds it.
        Ok(D.Post(Api + "agents/talk", new { agentName = "log-echo", senderName = "talker", message = "three" }));
        Assert.Equal("log-echo", Assert.Single(Ok(D.Get(L + "history?senderName=talker")).GetProperty("log").EnumerateArray()).GetProperty("agentName").GetString());

        const string O = "/api/plugins/agent-operation-history/";
        // One terminal-scoped record; both the list and the count route for term-h must then see
        // exactly one entry.
        Ok(D.Post(O + "record", new { scope = "terminal", terminalId = "term-h", action = "input", source = "test" }));
        Assert.Equal("term-h", Assert.Single(Ok(D.Get(O + "terminal/term-h")).GetProperty("log").EnumerateArray()).GetProperty("terminalId").GetString());
        Assert.Equal(1, Ok(D.Get(O + "terminal/term-h/count")).GetProperty("count").GetInt32());
        // scope alone is not enough for a record and is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, D.Post(O + "record", new { scope = "terminal" }).StatusCode);
    }

    [Fact]
    public void AgentHookRelayPostsALifecycleEventThatTheHooksAccept()
    {
        // A terminal binding whose process is this test host, an ancestor of the relay started below.
        var data = TestPaths.NewTempDir("hookdata");
        using var self = Process.GetCurrentProcess();
        // The binding is keyed term-hook, both under Bindings here and in the states.json checked
        // at the end.
        var binding = new { Id = "term-hook", Name = "hooked", Kind = "claude", Pid = self.Id, StartTicks = self.StartTime.ToUniversalTime().Ticks, RelayVersion = 2 };
        File.WriteAllText(Path.Combine(data, "kebab_config.json"), JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["plugins_conf"] = new Dictionary<string, object> { ["agent-hooks"] = new { Bindings = new Dictionary<string, object> { ["term-hook"] = binding } } }
        }));
        // A second DalnolorProgram, disposed when the test ends, that loads the agent-hooks
        // binding from the data dir.
        using var d = new DalnolorProgram(new Dictionary<string, object> { ["dataDir"] = data });
        var hooks = Path.Combine(data, "agent-hooks");
        Directory.CreateDirectory(hooks);
        var endpoint = Path.Combine(hooks, "endpoint.json");
        // The endpoint file tells the relay which URL to post to and which token to send.
        File.WriteAllText(endpoint, JsonSerializer.Serialize(new { url = d.Url("/api/agent-hooks/event"), token = d.Token }));

        // The dalnolor binary, run with --agent-hook and the endpoint file, acts as the relay and
        // reads the hook event as JSON on stdin.
        var psi = new ProcessStartInfo(Path.Combine(d.Home, "dalnolor")) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add("--agent-hook");
        psi.ArgumentList.Add(endpoint);
        using var relay = Process.Start(psi)!;
        // Closing stdin ends the input, so the relay can post the Stop event and exit.
        relay.StandardInput.Write("{\"hook_event_name\":\"Stop\",\"session_id\":\"session-1\"}");
        relay.StandardInput.Close();
        // The relay writes {} to stdout and must exit with code 0 within 10 s.
        Assert.Equal("{}", relay.StandardOutput.ReadToEnd());
        Assert.True(relay.WaitForExit(10000));
        Assert.Equal(0, relay.ExitCode);

        // relay.jsonl records the HTTP result, which must start with 200, and states.json must
        // then show the binding completed under session-1.
        var log = File.ReadAllText(Path.Combine(hooks, "relay.jsonl"));
        Assert.True(log.Contains("\"result\":\"200 "), log);
        var states = JsonDocument.Parse(File.ReadAllText(Path.Combine(hooks, "states.json"))).RootElement;
        Assert.Equal("completed", states.GetProperty("term-hook").GetProperty("State").GetString());
        Assert.Equal("session-1", states.GetProperty("term-hook").GetProperty("Session").GetString());
        // Best-effort cleanup; a failed delete does not fail the test.
        try { Directory.Delete(data, true); } catch { }
    }

    [Fact]
    public void ThePageRendersInHeadlessChromiumWithTheAgentsAndAChat()
    {
        // A runtime agent (a launched terminal that agents/ensure binds) which answers through the echo SDK.
        Launch("page-agent", "echo page-screen; exec sleep 120");
        Ok(AspPost(Api + "agents/ensure", new { name = "page-agent" }));
        UseEcho("page-agent");
        Ok(D.Post(Api + "agents/page-agent/chat/messages", new { text = "shown on the page" }));

        using var chromium = new HeadlessChromium();
        // The page is served on the ASP.NET port, with the program's token given as a query
        // parameter.
        chromium.Navigate($"http://127.0.0.1:{_host.AspNetPort}/plugins/agent-composer?token={D.Token}");
        // Up to 20 s is allowed for the first render to list the agent.
        Assert.True(Wait.Until(() => chromium.Text().Contains("page-agent"), 20000), chromium.Text());
        Assert.Contains("chat threads", chromium.Text());
        // The observation time is shown as an ISO-style timestamp.
        Assert.Matches(@"Agents observed at\s+\d{4}-\d\d-\d\dT", chromium.Text());
        // The Chat button of the agent's row opens its conversation through the live circuit.
        Assert.True(Wait.Until(() => chromium.Eval(
            "(() => { const row = [...document.querySelectorAll('tr')].find(r => r.innerText.includes('page-agent'));" +
            " const b = row && [...row.querySelectorAll('button')].find(x => x.innerText.trim() === 'Chat'); if (b) b.click();" +
            " return document.body.innerText.includes('KEBAB_AGENT_COMPOSER_ECHO'); })()") == "true", 20000), chromium.Text());
        // The user's own message is shown in the opened conversation as well.
        Assert.Contains("shown on the page", chromium.Text());
    }
}

/// <summary>Debian's chromium, headless, driven over the DevTools protocol.</summary>
internal sealed class HeadlessChromium : IDisposable
{
    /// <summary>
    /// The chromium process, killed together with its child processes in Dispose.
    /// </summary>
    private readonly Process _process;
    /// <summary>
    /// A fresh profile folder for each instance, deleted in Dispose.
    /// </summary>
    private readonly string _profile = TestPaths.NewTempDir("chromium");
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Counter for DevTools request ids; Call matches each reply to its request by this id.
    /// </summary>
    private int _nextId;

    public HeadlessChromium()
    {
        // A free port for remote debugging, so instances running side by side do not collide.
        var port = TestPaths.FreePort();
        var psi = new ProcessStartInfo("chromium") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-dev-shm-usage", $"--remote-debugging-port={port}", $"--user-data-dir={_profile}", "about:blank" })
            psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        // Reading both redirected streams asynchronously keeps the pipes drained, so chromium does
        // not block on a full pipe.
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();
        using var http = new HttpClient();
        string? ws = null;
        Assert.True(Wait.Until(() =>
        {
            // /json/list lists the debugging targets, and the first one of type page supplies the
            // websocket URL for Call.
            var pages = JsonDocument.Parse(http.GetStringAsync($"http://127.0.0.1:{port}/json/list").Result).RootElement;
            ws = pages.EnumerateArray().FirstOrDefault(p => p.GetProperty("type").GetString() == "page").GetProperty("webSocketDebuggerUrl").GetString();
            return ws != null;
        }, 20000), "chromium did not start");
        // One websocket for the life of the object; Call sends and receives on it one request at a
        // time.
        _socket.ConnectAsync(new Uri(ws!), CancellationToken.None).Wait();
    }

    private JsonElement Call(string method, object parameters)
    {
        var id = ++_nextId;
        // @params is needed because params is a C# keyword, and the JSON field is still named
        // params.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters });
        _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        // A 1 MiB buffer; a larger message arrives in several receives and is joined in the stream
        // below.
        var buffer = new byte[1 << 20];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult r;
            // Frames are appended until EndOfMessage, so one message is parsed only when it is
            // whole.
            do
            {
                r = _socket.ReceiveAsync(buffer, CancellationToken.None).Result;
                message.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            var reply = JsonDocument.Parse(message.ToArray()).RootElement;
            // Events and replies to other ids are skipped; Clone detaches the reply from its
            // per-message document.
            if (reply.TryGetProperty("id", out var rid) && rid.GetInt32() == id) return reply.Clone();
        }
    }

    /// <summary>
    /// Returns when the navigate command is answered and not when the page has loaded, so callers
    /// wait for content.
    /// </summary>
    public void Navigate(string url) => Call("Page.navigate", new { url });

    public string Eval(string expression)
    {
        // returnByValue asks for the value itself, which sits in the reply's result.result.
        var result = Call("Runtime.evaluate", new { expression, returnByValue = true }).GetProperty("result").GetProperty("result");
        // Strings come back unquoted, other values as raw JSON text such as true, and a result
        // without a value as the empty string.
        return result.TryGetProperty("value", out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText()) : "";
    }

    /// <summary>
    /// Returns the empty string while the page has no body yet.
    /// </summary>
    public string Text() => Eval("document.body ? document.body.innerText : ''");

    public void Dispose()
    {
        // Each step is caught on its own, so a failure in one does not stop the process from being
        // killed or the profile from being deleted.
        try { _socket.Dispose(); } catch { }
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch { }
        try { Directory.Delete(_profile, true); } catch { }
    }
}
