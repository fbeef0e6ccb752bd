using System.Text.Json;
using Kebab.DalnoLor;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.TaskCenter;

/// <summary>
/// The task loop's rules, run in-process on a fake clock: the completed-state grace, the send,
/// the cooldown, re-arming when the agent works again, usage-limit waits and the emergency
/// fallback. One class, so the task center's static hooks are not shared with another test.
/// </summary>
public sealed class TaskLoopTests : IDisposable
{
    readonly string _dir = TestPaths.NewTempDir("taskloop");
    readonly List<(string Agent, string Message)> _sent = new();
    readonly Dictionary<string, object> _agents = new();
    TaskCenterPrompts.DeliveryResult _next = new() { Success = true, Verdict = "sent" };
    readonly long _t0 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public TaskLoopTests()
    {
        TaskCenterPlugin.Init(_dir);
        TaskCenterPlugin.AiTerminalsProvider = () => _agents.Values.Select(a => JsonSerializer.SerializeToElement(a)).ToList();
        TaskCenterPrompts.AgentDeliveryHandler = (agent, terminal, message, sender, reason, source, requireCompleted) =>
        {
            _sent.Add((agent, message));
            return _next;
        };
    }

    public void Dispose()
    {
        TaskCenterPlugin.AiTerminalsProvider = null!;
        TaskCenterPrompts.AgentDeliveryHandler = null!;
        try { Directory.Delete(_dir, true); } catch { }
    }

    void Agent(string name, string state, string reason = "", string lastLine = "") =>
        _agents[name] = new { name, id = "t-" + name, state, reason, lastLine };

    void NewList(string emergency = "")
    {
        var l = new TaskCenterPlugin.TaskList
        {
            Name = "loop", Status = "running", LoopEnabled = true, HeadAgentName = "head1",
            EmergencyAgentName = emergency, LoopIntervalSeconds = 30,
        };
        l.Items.Add(new TaskCenterPlugin.Item { Id = "i1", Text = "build it", Status = "open" });
        TaskCenterPlugin.InternalSave(l);
    }

    Dictionary<string, object> Check(long atMs) => TaskCenterPlugin.InternalCheckTaskLoopNow("loop", atMs, () => atMs);

    static string Reason(Dictionary<string, object> r) => r.TryGetValue("reason", out var v) ? v?.ToString() ?? "" : "";

    [Fact]
    public void A_completed_head_is_prompted_after_the_grace_then_only_after_the_cooldown_or_when_it_worked_again()
    {
        Agent("head1", "completed");
        NewList();

        Assert.Equal("completed_grace", Reason(Check(_t0)));
        Assert.Equal("head-completed:completed", TaskCenterPlugin.InternalLoad("loop").LoopObservedAgentState);
        var sent = Check(_t0 + 10_500);
        Assert.False((bool)sent["skipped"]);
        Assert.Equal("head1", _sent.Single().Agent);
        Assert.Contains("build it", _sent[0].Message);
        var afterSend = TaskCenterPlugin.InternalLoad("loop");
        Assert.Single(afterSend.AutoLog);
        Assert.False(afterSend.LoopOkSend);

        // Still completed: no resend before the 30 s loop interval has passed.
        Assert.Equal("cooldown", Reason(Check(_t0 + 15_000)));
        Assert.Single(_sent);

        // The agent took the prompt and worked; once it completes again (and stays so for the
        // grace) it is prompted again, before the cooldown would have allowed it.
        Agent("head1", "working");
        Assert.Equal("agent_active", Reason(Check(_t0 + 16_000)));
        Assert.True(TaskCenterPlugin.InternalLoad("loop").LoopOkSend);
        Agent("head1", "completed");
        Assert.Equal("completed_grace", Reason(Check(_t0 + 17_000)));
        Assert.False((bool)Check(_t0 + 27_500)["skipped"]);
        Assert.Equal(2, _sent.Count);

        // With all items done the loop stands by.
        var done = TaskCenterPlugin.InternalLoad("loop");
        done.Items[0].Status = "done";
        TaskCenterPlugin.InternalSave(done);
        Assert.Equal("all_finished", Reason(Check(_t0 + 90_000)));
    }

    [Fact]
    public void A_head_at_its_usage_limit_sets_a_quiet_time_instead_of_being_prompted()
    {
        Agent("head1", "broken", "usage-limit: claude usage limit reached");
        NewList();

        Assert.Equal("completed_not_sendable", Reason(Check(_t0)));
        var l = TaskCenterPlugin.InternalLoad("loop");
        Assert.Equal(_t0 + 30 * 60_000, DateTimeOffset.Parse(l.DoNotCallBeforeAt!).ToUnixTimeMilliseconds());
        // The reset time is unknown: the quiet time is kept, not pushed out on every check.
        Assert.Equal("do_not_call_before", Reason(Check(_t0 + 60_000)));
        Assert.Equal(l.DoNotCallBeforeAt, TaskCenterPlugin.InternalLoad("loop").DoNotCallBeforeAt);
        Assert.Empty(_sent);
    }

    [Fact]
    public void A_broken_head_falls_back_to_the_completed_emergency_agent()
    {
        Agent("head1", "broken", "connection lost");
        Agent("em1", "completed");
        NewList(emergency: "em1");

        Check(_t0);
        var r = Check(_t0 + 11_000);
        Assert.False((bool)r["skipped"]);
        Assert.True((bool)r["fallbackUsed"]);
        Assert.Equal("em1", _sent.Single().Agent);
    }

    [Fact]
    public void A_delivery_refused_for_a_usage_limit_moves_the_next_call_out()
    {
        Agent("head1", "completed");
        NewList();
        _next = new TaskCenterPrompts.DeliveryResult { Success = false, Verdict = "usage_limit", Reason = "limit" };

        Check(_t0);
        var r = Check(_t0 + 10_500);
        Assert.Equal("delivery_not_sent", Reason(r));
        var l = TaskCenterPlugin.InternalLoad("loop");
        Assert.Empty(l.AutoLog);
        Assert.Equal(_t0 + 10_500 + 30 * 60_000, DateTimeOffset.Parse(l.DoNotCallBeforeAt!).ToUnixTimeMilliseconds());
    }
}
