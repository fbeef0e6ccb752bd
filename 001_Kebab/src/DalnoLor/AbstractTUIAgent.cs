/*
 * Tracks the run state of an agent driven through a terminal UI and prods it when it stalls. A
 * subclass reports each poll's view through TestStatus, and AgentMaintainLogic turns that into a
 * Working or Stopped state with a reason through To. To also keeps the state texts, a 64-entry
 * change log and the time the current state began. Timed rules read that start time: a pending
 * decision is answered by DecisionHandler after DecisionTime, and queued messages are flushed
 * after SendInterval of idleness. Broken states are retried according to Policies after a probe,
 * and a static registry plus a background thread poll every registered agent each tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Threading;
using static Kebab.DalnoLor.AbstractTUIAgent;
namespace Kebab.DalnoLor;

public abstract class AbstractTUIAgent : AbstractAgent
{
    public enum AgentState { Working, Stopped }
    public enum StoppedReason { Idle, Broken, Decision, Stranded, Crashed}

    /// <summary>
    /// Filled in by TestStatus on each poll; a State of "unknown" makes the maintenance pass keep
    /// only the reason text and clear the aux fields.
    /// </summary>
    public struct StatusResult
    {
        public bool Ready;
        public bool IsWorking;
        public bool UserInteraction;
        public bool TuiUpdatedSinceLastCall;
        public bool ResponseUpdatedSinceLastCall;
        public BrokenType Broken;
        public string? BrokenInfo;
        public string? State;
        public string? Reason;
        public string? AuxState;
        public string? AuxReason;
        public string? FaultKind;
    }

    public AgentState State { get; private set; } = AgentState.Stopped;
    public StoppedReason? Reason { get; private set; }
    public string TerminalId { get; private set; } = "";
    public string StateText { get; private set; } = "unknown";
    public string ReasonText { get; private set; } = "";
    public string AuxState { get; private set; } = "";
    public string AuxReason { get; private set; } = "";
    public string FaultKind { get; private set; } = "";
    public string BrokenAdditionalReason { get; protected set; } = "";
    public bool HumanExclusiveUsing;

    public static Func<AbstractTUIAgent, string?>? DecisionHandler;                 // 决策型超时后代答
    public static Action<AbstractTUIAgent, StoppedReason, string>? HumanNotifier; // 需要/不可自动重试 → 提醒人

    // ① 锁定时手机打字：不会被判停工或发消息——所有判断过程都跳过。
    public DateTime LastHumanOperatedAt = DateTime.MinValue;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when HumanExclusiveUsing is set, or when a
    /// human operated within the last 15 seconds; while true, a maintenance pass only records
    /// timestamps and changes no state and sends nothing.
    /// </summary>
    private bool HumanUsing => HumanExclusiveUsing
        || LastHumanOperatedAt != DateTime.MinValue
        && DateTime.UtcNow - LastHumanOperatedAt < TimeSpan.FromSeconds(15);


    // TUI/响应“有更新”由 TestStatus 每次报告，维护器比较两次调用的时间戳判定 —— 非连续响应 / TUI 刷新都不该算更新。
    private DateTime _lastTui = DateTime.UtcNow;
    /// <summary>
    /// Time of the last poll that reported a new response, which the stranded check compares
    /// against StrandedRetry.
    /// </summary>
    private DateTime _lastResp = DateTime.UtcNow;
    /// <summary>
    /// When the current State and Reason pair began; only To resets it, and only on a change, so
    /// repeated polls in one state let the elapsed time grow.
    /// </summary>
    private DateTime _since = DateTime.UtcNow;
    /// <summary>
    /// One timestamp is shared by all broken types, so a retry for one type also holds back a retry
    /// for another within that policy's Wait.
    /// </summary>
    private DateTime _lastBrokenRetry = DateTime.MinValue;


    // ─── 具体 TUI / CLI 渠道子类实现 ─────────────────────────────────────
    protected abstract StatusResult TestStatus();


    // ─── 网络/凭证/额度探针 由子类实现 ────────────────────────────────────
    // Probe 返回网络是否通畅
    protected virtual (bool ok, string reason) ProbeNetwork() => (true, "");

    // Probe 返回凭证是否恢复
    protected virtual (bool ok, string reason) ProbeCredential() => (true, "");

    // Probe 返回额度是否恢复
    protected virtual (bool ok, string reason) ProbeUsage() => (true, "");

    // 取回崩溃后的基本信息 （崩溃原因是未知的，比如OOM）
    protected virtual (bool crashed, string info) ProbeCrash() => (false, "");


    // ─── 节奏参数（可由子类覆盖）────────────────────────────────────────
    public virtual TimeSpan SendInterval     => TimeSpan.FromSeconds(5);
    public virtual TimeSpan DecisionTime     => TimeSpan.FromSeconds(20);
    public virtual TimeSpan StrandedRetry    => TimeSpan.FromSeconds(45);
    public virtual TimeSpan CrashGrace       => TimeSpan.FromSeconds(10);
    public virtual BrokenType StrandedHandler => BrokenType.BadNetwork;


    // 各类故障的自动重试策略
    public static readonly IReadOnlyDictionary<BrokenType, BrokenPolicy> Policies = new Dictionary<BrokenType, BrokenPolicy>
    {
        [BrokenType.NeedLogin]  = new BrokenPolicy { AutoRetry = true, Probe = ProbeKind.Credential, Wait = TimeSpan.FromSeconds(60) },
        [BrokenType.UsageLimit] = new BrokenPolicy { AutoRetry = true, Probe = ProbeKind.Usage, Wait = TimeSpan.FromSeconds(30) },
        [BrokenType.Forbidden]  = new BrokenPolicy { AutoRetry = false },
        [BrokenType.BadNetwork] = new BrokenPolicy { AutoRetry = true, Probe = ProbeKind.Network, Wait = TimeSpan.FromSeconds(30) },
        [BrokenType.ServerBusy] = new BrokenPolicy { AutoRetry = true, Wait = TimeSpan.FromSeconds(10) },
        [BrokenType.Other]      = new BrokenPolicy { AutoRetry = false }
    };


    // ② 状态变化记录 ~ 用于 判定状态
    private readonly Queue<(AgentState, StoppedReason?, DateTime)> _log = new();
    /// <summary>
    /// Zero unless the agent is now stopped for exactly r; for example, idle since t and asked at
    /// t+7s gives 7 seconds, which passes the 5-second SendInterval.
    /// </summary>
    private TimeSpan StoppedFor(StoppedReason r) => State == AgentState.Stopped && Reason == r ? DateTime.UtcNow - _since : TimeSpan.Zero;


    public override AgentTransportBinding TransportBinding(string terminalId = "", bool active = false)
    {
        // A blank argument falls back to the bound terminal, and Active is forced true whenever
        // some terminal id results.
        var id = string.IsNullOrWhiteSpace(terminalId) ? TerminalId : terminalId;
        return new AgentTransportBinding
        {
            Type = "tui",
            AgentKind = Kind,
            TerminalId = id,
            Active = active || !string.IsNullOrWhiteSpace(id)
        };
    }

    /// <summary>
    /// A null id is stored as empty, which TransportBinding then treats as unbound.
    /// </summary>
    internal void BindTerminal(string terminalId) => TerminalId = terminalId ?? ""; // ! 强制绑定

    public override AgentReadiness Readiness()
    {
        // Polls first so the answer reflects the terminal now; a throw leaves the last known state
        // in place.
        try { AgentMaintainLogic(); } catch { } // ~ 读取就等于维护本身: 现在的状态真的未知
        // Only Stopped with reason Idle counts as ready; the initial state, Stopped with no
        // reason, does not.
        var ready = State == AgentState.Stopped && Reason == StoppedReason.Idle;
        return new AgentReadiness
        {
            Ready = ready,
            Verdict = ready ? "ready" : ReadinessVerdict(),
            AgentName = Name ?? "", AgentKind = Kind ?? "",
            State = StateText ?? "", Reason = ReasonText ?? "",
            Debug = new
            {
                northbound = TerminalId,
                state = State.ToString(), reason = Reason?.ToString() ?? "",
                stateText = StateText, reasonText = ReasonText,
                auxState = AuxState, auxReason = AuxReason, faultKind = FaultKind,
                brokenAdditionalReason = BrokenAdditionalReason
            }
        };
    }


    // ③ 共同状态机读写处理
    private void To(AgentState state, StoppedReason? reason, Action<AbstractTUIAgent, StoppedReason, string>? notify = null, string? stateText = null, string? reasonText = null)
    {
        // Only a change of state or reason resets _since and appends to the log, which drops its
        // oldest entries once it holds more than 64.
        var changed = State != state || Reason != reason;
        State = state; Reason = reason;
        if (changed) _since = DateTime.UtcNow;
        // Falls back from the caller's text to a default ("working" or the lowercased reason name)
        // and then to the previous text, so a blank argument never wipes the text.
        StateText = FirstNonEmpty(stateText, state == AgentState.Working ? "working" : reason?.ToString().ToLowerInvariant(), StateText);
        ReasonText = FirstNonEmpty(reasonText, ReasonText);
        if (changed) 
        { 
            _log.Enqueue((state, reason, _since));
            while (_log.Count > 64) _log.Dequeue();
        }
        // notify runs on every call that has a reason, not only on a change, so a notifier passed
        // for a lasting state fires on each poll.
        if (notify != null && reason != null) notify(this, reason.Value, BrokenAdditionalReason);
    }



    // 发消息前调用此方法以给子类更新最新状态
    public void AgentMaintainLogic()
    {

        StatusResult s;
        // A throwing TestStatus skips the whole pass, leaving state and timestamps as they were.
        try { s = TestStatus(); } catch { return; }                    // ① 读取失败 → 不更新
        if (s.State == "unknown") { StateText = "unknown"; ReasonText = s.Reason; AuxState = ""; AuxReason = ""; FaultKind = ""; return; }
        

        var now = DateTime.UtcNow;
        AuxState = s.AuxState ?? ""; AuxReason = s.AuxReason ?? ""; FaultKind = s.FaultKind ?? "";
        // Timestamps are updated before the human check, so the crash and stranded timers still
        // see activity that happens while a human is typing.
        if (s.TuiUpdatedSinceLastCall)     _lastTui  = now;
        if (s.ResponseUpdatedSinceLastCall) _lastResp = now;

        if (HumanUsing) return;

        // ② 三条例外优先（显式 TUI 为本）
        if (s.IsWorking)
        {
            // IsWorking wins over broken and decision flags reported in the same poll.
            To(AgentState.Working, null, null, FirstNonEmpty(s.State, "working"), FirstNonEmpty(s.Reason, "agent is working"));
            return;
        }
        if (s.Broken != BrokenType.None) // 出问题
        {
            // This branch has no return, so the crash and stranded checks below run only while the
            // agent reports a broken state.
            BrokenAdditionalReason = s.BrokenInfo ?? "";
            To(AgentState.Stopped, StoppedReason.Broken, null, FirstNonEmpty(s.State, "broken"), FirstNonEmpty(s.Reason, s.BrokenInfo, "agent reported broken state"));
            HandleBroken(s.Broken);
        }
        else if (s.UserInteraction)  // 停下来需要点选择之类的 将会覆写成 Stop:Decision:interaction
        {
            // To runs before the timeout test, so on the first Decision poll _since is reset and
            // elapsed time is zero; once DecisionTime has passed, the handler is asked again on
            // each later poll while the decision stays open.
            To(AgentState.Stopped, StoppedReason.Decision, HumanNotifier, FirstNonEmpty(s.State, "decision"), FirstNonEmpty(s.Reason, "agent requires human input"));
            // ③ Decision 判定超时（默认 20s）：设有 DecisionHandler 则代其发一条决策，否则下一轮外层接续处理。
            if (StoppedFor(StoppedReason.Decision) >= DecisionTime && DecisionHandler != null)
            {
                // A throwing handler or a blank answer sends nothing.
                string? d = null; try { d = DecisionHandler(this); } catch { }
                if (!string.IsNullOrWhiteSpace(d)) ActualSendMessage("overseer", d, Array.Empty<AgentAttachment>(), true);
            }
            return;
        }
        else
        {
            // ④ 空闲：ready ≡ Idle —— ready ⊄ unknown（那时只读 ②；unknown 时绝不 ready）。
            To(AgentState.Stopped, StoppedReason.Idle, null, FirstNonEmpty(s.State, s.Ready ? "idle" : "idle"), FirstNonEmpty(s.Reason, "ready"));
            // ④ 发送侧：空闲满 SendInterval 且有待发消息才发
            if (StoppedFor(StoppedReason.Idle) >= SendInterval && PendingMessages.Count > 0) FlushPending();
            // Because To resets _since on entering Idle, the flush above waits a full SendInterval
            // after the agent goes idle; with the default 5 seconds and a 2-second tick, it fires
            // on the poll six seconds after entering Idle.
            return;
        }

        // 崩溃判定：TUI 超过 CrashGrace 未刷新时探测
        if (_lastTui + CrashGrace < now)
        {
            (bool crashed, string info) crash;
            // A throwing probe counts as not crashed.
            try { crash = ProbeCrash(); } catch { crash = (false, ""); }
            if (crash.crashed)
            {
                BrokenAdditionalReason = crash.info ?? "";
                // Reached only when the TUI has gone without a refresh for longer than CrashGrace;
                // HumanNotifier receives the probe's info.
                To(AgentState.Stopped, StoppedReason.Crashed, HumanNotifier, "crashed", crash.info);
                return;
            }
        }

        // 进程仍在但产出停滞
        if (_lastResp + StrandedRetry < now)
        {
            // With the defaults, a last response at t and a poll after t+45s marks the agent
            // stranded and sends "continue"; _lastResp is not reset here, so this repeats on each
            // poll that reaches it.
            To(AgentState.Stopped, StoppedReason.Stranded, null, "stranded", "agent response is stale");
            ActualSendMessage("agentcomposer", "continue", Array.Empty<AgentAttachment>(), true);
        }
    }

    // 出错后 尝试复原
    private void HandleBroken(BrokenType broken)
    {
        // Unlisted types and types with AutoRetry off, such as Forbidden and Other, get no
        // automatic retry.
        if (!Policies.TryGetValue(broken, out var p) || !p.AutoRetry) return;
        var now = DateTime.UtcNow;
        // With UsageLimit's 30-second Wait, a retry at t blocks further retries until t+30s, even
        // though broken polls arrive every tick.
        if (_lastBrokenRetry != DateTime.MinValue && now - _lastBrokenRetry < p.Wait) return;
        _lastBrokenRetry = now;
        var probe = (true, "");
        // A Probe outside the three named kinds counts as recovered and sends continue directly; a
        // throwing probe counts as not recovered, and the attempt still uses up the Wait window
        // because the timestamp is set first.
        try { probe = p.Probe switch { ProbeKind.Network => ProbeNetwork(), ProbeKind.Credential => ProbeCredential(), ProbeKind.Usage => ProbeUsage(), _ => (true, "") }; }
        catch { probe = (false, "probe threw"); }
        if (probe.Item1) ActualSendMessage("agentcomposer", "continue", Array.Empty<AgentAttachment>(), true);
    }

    // ─── 工具 ─────────────────────────────────────────────────────────
    // 非 ready 时给出精确判词，用于替代调用方的笼统「继续等」
    private string ReadinessVerdict()
    {
        // Called only when not ready; a Broken fault kind such as "usage-limit" becomes
        // "usage_limit", and a Stopped state with no reason gives agent_not_ready.
        if (State == AgentState.Working) return "agent_working";
        return Reason switch
        {
            StoppedReason.Broken   => string.IsNullOrWhiteSpace(FaultKind) ? "agent_broken" : FaultKind.Replace('-', '_'),
            StoppedReason.Decision => "decision_required",
            StoppedReason.Stranded => "agent_stranded",
            StoppedReason.Crashed  => "agent_crashed",
            _                      => "agent_not_ready"
        };
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, or an empty string when none is.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) => values?.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";




    // ─── 注册表（供网页监督）────────────────────────────────
    private static readonly List<AbstractTUIAgent> Registry = new();
    private static readonly object RegGate = new();
    /// <summary>
    /// Null is ignored, and an agent already listed is not added again.
    /// </summary>
    public static void Register(AbstractTUIAgent a) { if (a != null) lock (RegGate) if (!Registry.Contains(a)) Registry.Add(a); }
    public static void Unregister(AbstractTUIAgent a) { lock (RegGate) Registry.Remove(a); }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate it while others register or
    /// unregister.
    /// </summary>
    public static IReadOnlyList<AbstractTUIAgent> Agents { get { lock (RegGate) return Registry.ToArray(); } }

    // 供维护器：定时调用每个智能体的状态判定（无连接也工作）
    private static Thread? _thread; private static volatile bool _running;
    public static void StartMaintainer(TimeSpan? tick = null)
    {
        // A second call while running returns at once; the tick defaults to 2 seconds.
        if (_running) return; _running = true;
        var iv = tick ?? TimeSpan.FromSeconds(2);
        _thread = new Thread(() =>
        { while (_running) { foreach (var a in Agents) { try { a.AgentMaintainLogic(); } catch { } } Thread.Sleep(iv); } })
        { IsBackground = true, Name = "agent-maintainer" };
        _thread.Start();
    }
    /// <summary>
    /// Only clears the flag; the loop ends after its current pass and sleep.
    /// </summary>
    public static void StopMaintainer() => _running = false;
}
