namespace Kebab.Broker;

/// <summary>When an idle temporary terminal is warned about and when it is reaped.</summary>
internal sealed class TemporaryTerminalTiming
{
    internal TemporaryTerminalTiming(long warnAfterIdleMs, long reapAfterIdleMs)
    {
        WarnAfterIdleMs = warnAfterIdleMs;
        ReapAfterIdleMs = reapAfterIdleMs;
    }

    internal long WarnAfterIdleMs { get; }
    internal long ReapAfterIdleMs { get; }
    internal long WarnMs => WarnAfterIdleMs;
    internal long ReapMs => ReapAfterIdleMs;

    /// <summary>KEBAB_TEMP_TERMINAL_IDLE_MS and KEBAB_TEMP_TERMINAL_GRACE_MS, or the defaults.</summary>
    internal static TemporaryTerminalTiming FromEnvironment() => TemporaryTerminalPolicy.Resolve(null);
}

/// <summary>What the retention policy says about one terminal: "active", "expiring" or
/// "reaping", how long until it is reaped (null when no deadline runs) and why.</summary>
internal sealed class TerminalReapDecision
{
    internal static readonly TerminalReapDecision None = new("active", null, "", 0L, 0L);

    internal TerminalReapDecision(string state, long? reapInMs, string reason, long warnAfterMs, long reapAfterMs)
    {
        State = state;
        ReapInMs = reapInMs;
        Reason = reason;
        WarnAfterMs = warnAfterMs;
        ReapAfterMs = reapAfterMs;
    }

    internal string State { get; }
    internal long? ReapInMs { get; }
    internal string Reason { get; }
    internal long WarnAfterMs { get; }
    internal long ReapAfterMs { get; }
}

/// <summary>The parts of a terminal the retention policy looks at.</summary>
internal sealed class TerminalRetentionSnapshot
{
    internal string Status { get; init; } = "";
    internal string? ExitReason { get; init; }
    internal bool Temporary { get; init; }
    internal bool IsIdle { get; init; }
    internal long IdleForMs { get; init; }
    internal string? ExitAt { get; init; }
}

internal static class Env
{
    /// <summary>The variable as an integer, <paramref name="def"/> when unset or not a number,
    /// and never below <paramref name="min"/>.</summary>
    internal static int Int(string name, int def, int min) =>
        Math.Max(min, int.TryParse(Environment.GetEnvironmentVariable(name), out var v) ? v : def);
}
