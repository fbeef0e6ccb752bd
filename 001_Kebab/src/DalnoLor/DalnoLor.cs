/*
 * Plain mutable counters that report one delivery pump pass, plus a per-agent snapshot of
 * awaiting-delivery queue counts whose limits default to the plugin's constants.
 */
namespace Kebab.DalnoLor;

internal sealed class AgentDeliveryPumpResult
{
    public bool Busy;
    public bool AutoRetryEnabled;
    public int Claimed;
    public int Delivered;
    public int Rescheduled;
    public int DeadLettered;
}

internal sealed class AwaitingDeliveryMetrics
{
    public int ActiveLimit = AgentComposerPlugin.MaxActiveAwaitingPerAgent;
    public int Pending;
    public int Inflight;
    public int DeadLetter;
    public int DeadLetterLimit = AgentComposerPlugin.MaxDeadLetterAwaitingPerAgent;
    public long Overflowed;
    public long DeadLettersPruned;
    public string OldestQueuedAt = "";
    /// <summary>
    /// Starts as an empty array, never null, so readers can enumerate it directly.
    /// </summary>
    public string[] TerminalIds = Array.Empty<string>();
}
