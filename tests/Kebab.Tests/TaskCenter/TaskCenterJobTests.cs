/*
 * Runs the task center's jobs end to end over HTTP against one running dalnolor program, which
 * TaskCenterApp starts and prepares with two SDK echo agents. xUnit shares that fixture across
 * every test in TaskCenterJobTests, so each test uses its own list names to stay apart from the
 * others. Tests build lists with NewList and call the task center through Post and Get, which
 * prefix its route and parse the JSON reply. WaitFor polls for slow background work. The tests
 * cover issuing prompts, item evidence, notes, the delivery queue, chat images, the loop, reports
 * and a damaged list file.
 */
using System.Net;
using System.Text.Json;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.TaskCenter;

/// <summary>dalnolor with two SDK echo agents, shared by the task center jobs.</summary>
public sealed class TaskCenterApp : IDisposable
{
    public DalnolorProgram App { get; } = new();

    public TaskCenterApp()
    {
        // Each agent is switched to the "sdk-echo" kind and enabled. Setup fails if either PATCH
        // is not answered with 200.
        foreach (var agent in new[] { "echo1", "echo2" })
            Assert.Equal(HttpStatusCode.OK, App.Send(HttpMethod.Patch, $"/api/plugins/agent-composer/agents/{agent}/sdk", new { kind = "sdk-echo", enabled = true }).StatusCode);
    }

    public void Dispose() => App.Dispose();
}

/// <summary>The task center's jobs through dalnolor's routes, as a new user tries them.</summary>
public sealed class TaskCenterJobTests : IClassFixture<TaskCenterApp>
{
    /// <summary>
    /// Route prefix of the task center plugin, added by Post and Get.
    /// </summary>
    const string Tc = "/api/plugins/task-center";
    readonly DalnolorProgram _app;

    public TaskCenterJobTests(TaskCenterApp fixture) => _app = fixture.App;

    JsonElement Post(string path, object body) => RunningProgram.Json(_app.Post(Tc + path, body));
    JsonElement Get(string path) => RunningProgram.Json(_app.Get(Tc + path));

    /// <summary>
    /// Creates the list, adds each item in the given order, then sets the head agent. Only the
    /// create call's ok flag is checked. Returns the name.
    /// </summary>
    string NewList(string name, string head, params string[] items)
    {
        Assert.True(Post("/lists", new { name, brief = "try it" }).GetProperty("ok").GetBoolean());
        foreach (var text in items) Post($"/lists/{name}/items", new { text });
        Post($"/lists/{name}/head", new { agentName = head });
        return name;
    }

    /// <summary>
    /// Calls probe every 200 ms and returns its first non-null value, or throws TimeoutException
    /// after the given number of seconds. T must be a reference type, so a caller holding a
    /// JsonElement has to box it as object.
    /// </summary>
    static T WaitFor<T>(Func<T?> probe, int seconds = 10) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var value = probe();
            if (value != null) return value;
            Thread.Sleep(200);
        }
        throw new TimeoutException();
    }

    [Fact]
    public void Issuing_a_task_prompts_the_head_agent_and_logs_it()
    {
        NewList("issue1", "echo1", "write hello.txt");
        // Issuing sends the message to the head agent. The reply holds the delivery result, the
        // agent's name and the updated list, which is now running and has the message first in its
        // issue log.
        var issued = Post("/lists/issue1/issue", new { message = "start now" });

        Assert.True(issued.GetProperty("delivery").GetProperty("success").GetBoolean());
        Assert.Equal("echo1", issued.GetProperty("agentName").GetString());
        var list = issued.GetProperty("list");
        Assert.Equal("running", list.GetProperty("status").GetString());
        Assert.Equal("start now", list.GetProperty("issueLog")[0].GetProperty("text").GetString());
        // The agent's chat holds the prompt, with the checklist and the API token from the skills link.
        var chat = RunningProgram.Json(_app.Get("/api/plugins/agent-composer/agents/echo1/chat")).GetProperty("thread").GetProperty("messages");
        // The last chat message whose sourcePlugin is "task-center" is the prompt that the issue
        // produced.
        var prompt = chat.EnumerateArray().Last(m => m.GetProperty("sourcePlugin").GetString() == "task-center").GetProperty("text").GetString()!;
        // Checklist items are numbered from 1 in the prompt.
        Assert.Contains("1. write hello.txt", prompt);
        Assert.Contains("Your Kebab API token is: " + _app.Token, prompt);

        // "Forget about Task Center? Read <link>." leads to the task center's routes.
        var link = System.Text.RegularExpressions.Regex.Match(prompt, @"Forget about Task Center\? Read (\S+)\.").Groups[1].Value;
        Assert.StartsWith(_app.Url("/"), link);
        // Only the path and query are sent, through the same client, to show that the link leads
        // to this program's skills page.
        var skills = _app.Get(new Uri(link).PathAndQuery);
        Assert.Equal(HttpStatusCode.OK, skills.StatusCode);
        Assert.Contains("/api/plugins/task-center/ai/lists/{name}/status", skills.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void Items_need_evidence_and_the_task_finishes_only_when_all_are_done()
    {
        NewList("finish1", "echo1", "first", "second");
        // The item ids, in the order the items were added.
        var ids = Get("/lists/finish1/items").GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetString()).ToList();

        // Finishing an item without evidence is refused with 400; with evidence the item becomes
        // done.
        var noEvidence = _app.Post($"{Tc}/lists/finish1/items/{ids[0]}/finish", new { });
        Assert.Equal(HttpStatusCode.BadRequest, noEvidence.StatusCode);
        Assert.Equal("done", Post($"/lists/finish1/items/{ids[0]}/finish", new { evidence = "hello.txt" }).GetProperty("item").GetProperty("status").GetString());

        // Marking the list finished while the second item is still open is refused, and the error
        // names the checklist items.
        var early = _app.Post($"{Tc}/ai/lists/finish1/status", new { status = "finished", evidence = "all", senderName = "echo1" });
        Assert.Equal(HttpStatusCode.BadRequest, early.StatusCode);
        Assert.Contains("all checklist items", RunningProgram.Json(early).GetProperty("error").GetString());

        // The agent-facing route finishes the last item, and after that the same status call
        // succeeds.
        Post($"/ai/lists/finish1/items/{ids[1]}/finish", new { evidence = "done too", senderName = "echo1" });
        var finished = Post("/ai/lists/finish1/status", new { status = "finished", evidence = "all", senderName = "echo1" });
        Assert.Equal("finished", finished.GetProperty("list").GetProperty("status").GetString());
    }

    [Fact]
    public void Work_log_dos_and_donts_and_whiteboard_lines_are_kept()
    {
        NewList("notes1", "echo1", "x");
        Post("/lists/notes1/work-log", new { text = "ran the build" });
        Post("/lists/notes1/work-log", new { text = "fixed a test" });
        // entryCount counts all entries, while entries holds only those matching q. Two entries
        // were logged and one contains "build".
        var log = Get("/lists/notes1/work-log?q=build");
        Assert.Equal(2, log.GetProperty("entryCount").GetInt32());
        Assert.Single(log.GetProperty("entries").EnumerateArray());

        Post("/lists/notes1/dos-and-donts", new { kind = "dont", text = "no force push" });
        var dos = Get("/lists/notes1/dos-and-donts").GetProperty("dosAndDonts");
        Assert.Equal("dont", dos[0].GetProperty("kind").GetString());
        var entryId = dos[0].GetProperty("id").GetString();
        // The entry is removed by the id read back above, which leaves the list empty.
        _app.Send(HttpMethod.Delete, $"{Tc}/lists/notes1/dos-and-donts/{entryId}");
        Assert.Empty(Get("/lists/notes1/dos-and-donts").GetProperty("dosAndDonts").EnumerateArray());

        var line = Post("/lists/notes1/whiteboard/lines", new { content = "plan: A then B" });
        var lines = line.GetProperty("list").GetProperty("whiteboardLines");
        Assert.Equal("plan: A then B", lines[0].GetProperty("content").GetString());
        var lineId = lines[0].GetProperty("lineId").GetString();
        // A whiteboard line is edited in place by its lineId through PUT. The reply carries the
        // whole list.
        var edited = RunningProgram.Json(_app.Send(HttpMethod.Put, $"{Tc}/lists/notes1/whiteboard/lines/{lineId}", new { content = "plan: B" }));
        Assert.Equal("plan: B", edited.GetProperty("list").GetProperty("whiteboardLines")[0].GetProperty("content").GetString());
    }

    [Fact]
    public void A_failed_delivery_is_queued_and_flushed_from_disk_once_the_agent_exists()
    {
        // The head "ghost" is not an agent yet, so issuing fails and the prompt is queued with the
        // verdict target_missing.
        NewList("queue1", "ghost", "x");
        NewList("queue2", "ghost", "y");
        Assert.False(Post("/lists/queue1/issue", new { message = "go" }).GetProperty("delivery").GetProperty("success").GetBoolean());
        Post("/lists/queue2/issue", new { message = "go" });
        var queued = Get("/lists/queue1/delivery-queue").GetProperty("queue")[0];
        Assert.Equal("target_missing", queued.GetProperty("verdict").GetString());

        // An entry read back from the list file is cleared by its id.
        var id2 = Get("/lists/queue2/delivery-queue").GetProperty("queue")[0].GetProperty("id").GetString();
        Assert.Equal(1, RunningProgram.Json(_app.Send(HttpMethod.Delete, $"{Tc}/lists/queue2/delivery-queue", new { id = id2 })).GetProperty("removed").GetInt32());

        // Creating the ghost agent lets the queued queue1 prompt go out. The flush is forced and
        // empties the queue.
        _app.Send(HttpMethod.Patch, "/api/plugins/agent-composer/agents/ghost/sdk", new { kind = "sdk-echo", enabled = true });
        var flushed = Post("/lists/queue1/delivery-queue/flush", new { force = true });
        Assert.Equal(1, flushed.GetProperty("flushed").GetInt32());
        Assert.Equal(0, Get("/lists/queue1/delivery-queue").GetProperty("count").GetInt32());
    }

    [Fact]
    public void A_task_chat_message_with_an_image_path_stores_the_image()
    {
        NewList("chat1", "echo1", "x");
        var png = Path.Combine(TestPaths.NewTempDir("chat-image"), "dot.png");
        // Writes PNG bytes to a file outside the program's data directory.
        File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));

        // The message names a local image by its path.
        var posted = Post("/lists/chat1/chat/messages", new { speaker = "human", text = "see this", imagePath = png });
        var text = posted.GetProperty("chatMessage").GetProperty("text").GetString()!;
        Assert.Contains("Mime type: image/png", text);
        // The image is copied into the program's shared-images directory. The stored file's name
        // without its extension appears in the message text, which also gives the image's mime
        // type.
        var stored = Directory.GetFiles(Path.Combine(_app.DataDir, "shared-images"));
        Assert.Contains(stored, f => text.Contains(Path.GetFileNameWithoutExtension(f)));
        // The chat holds exactly one message.
        Assert.Equal(1, Get("/lists/chat1/chat").GetProperty("total").GetInt32());
    }

    [Fact]
    public void The_loop_runs_by_itself_and_records_what_it_observed()
    {
        NewList("loop1", "echo2", "keep going");
        // A one-second interval keeps the loop's wait inside WaitFor's ten seconds.
        Post("/lists/loop1/settings", new { loopIntervalSeconds = 1 });
        Post("/lists/loop1/issue", new { message = "go" });

        // Waits until the loop records that the head agent is in the completed state.
        var list = WaitFor(() =>
        {
            var l = Get("/lists/loop1").GetProperty("list");
            return l.GetProperty("loopObservedAgentState").GetString() == "head-completed:completed" ? (object)l : null;
        });
        // The time that state was first seen is recorded as well.
        Assert.NotEqual("", ((JsonElement)list).GetProperty("loopObservedAgentStateSinceAt").GetString());
    }

    [Fact]
    public void A_report_written_through_reports_is_read_through_the_task_center()
    {
        // The report is saved through the reports plugin and read back through the task center's
        // own routes.
        var saved = RunningProgram.Json(_app.Post("/api/plugins/reports/reports", new { id = "weekly-1", content = "# Weekly\n\nAll good." }));
        Assert.True(saved.GetProperty("ok").GetBoolean());
        _app.Post("/api/plugins/reports/reports/weekly-1/comments", new { text = "nice", author = "human" });

        var found = Get("/reports/state?query=weekly").GetProperty("reports");
        // The title comes from the report's "# Weekly" heading.
        Assert.Equal("Weekly", found[0].GetProperty("title").GetString());
        // The search reads the comment thread too.
        Assert.Equal("weekly-1", Get("/reports/state?query=nice").GetProperty("reports")[0].GetProperty("id").GetString());
        var report = Get("/reports/weekly-1").GetProperty("report");
        Assert.Equal("nice", report.GetProperty("comments")[0].GetProperty("content").GetString());
        Assert.Contains("All good.", report.GetProperty("content").GetString());

        // Two reports without an id, in the same second, are kept apart.
        var first = RunningProgram.Json(_app.Post("/api/plugins/reports/reports", new { content = "first" })).GetProperty("id").GetString();
        var second = RunningProgram.Json(_app.Post("/api/plugins/reports/reports", new { content = "second" })).GetProperty("id").GetString();
        Assert.NotEqual(first, second);
        Assert.Equal("first", RunningProgram.Json(_app.Get("/api/plugins/reports/reports/" + first)).GetProperty("content").GetString());
    }

    [Fact]
    public void A_list_file_that_cannot_be_read_is_not_overwritten_and_the_other_lists_still_show()
    {
        NewList("broken1", "echo1", "x");
        // Each list is stored as checklists/<name>.json under the program's data directory.
        var file = Path.Combine(_app.DataDir, "checklists", "broken1.json");
        File.WriteAllText(file, "{oops");
        // A write to the damaged list fails and leaves the file's text as it was. The overall
        // state still loads.
        Assert.NotEqual(HttpStatusCode.OK, _app.Post(Tc + "/lists/broken1/items", new { text = "y" }).StatusCode);
        Assert.Equal("{oops", File.ReadAllText(file));
        Assert.True(Get("/state").GetProperty("ok").GetBoolean());
    }
}
