namespace Kebab.Broker;

/// <summary>
/// Resolves the timing used to close an idle temporary terminal. The daemon owns this policy so
/// clients receive one reap time with a warning duration instead of duplicating retention logic.
/// </summary>
internal static class TemporaryTerminalPolicy
{
    /// <summary>Idle time before the daemon reaps a temporary terminal; the default is one hour.</summary>
    internal const long DefaultReapAfterIdleMs = 60L * 60L * 1000L;

    /// <summary>Default advance notice shown before reaping a temporary terminal.</summary>
    internal const long DefaultWarningDurationMs = 30L * 1000L;

    /// <summary>
    /// Resolve the idle warning start and reap deadline. <see cref="Environment.GetEnvironmentVariable(string)"/>
    /// is the default source. Tests may inject a snapshot reader through the parameter.
    /// </summary>
    internal static TemporaryTerminalTiming Resolve(Func<string, string?>? readEnvironment)
    {
        readEnvironment ??= Environment.GetEnvironmentVariable;
        var reapAfterIdleMs = ParsePositive(readEnvironment("KEBAB_TEMP_TERMINAL_IDLE_MS"), DefaultReapAfterIdleMs);
        var warningDurationMs = ParsePositive(readEnvironment("KEBAB_TEMP_TERMINAL_GRACE_MS"), DefaultWarningDurationMs);
        // The warning starts grace before the reap deadline, clamped at zero when grace exceeds
        // idle time; defaults give 3,600,000 - 30,000 = 3,570,000 ms.
        return new TemporaryTerminalTiming(Math.Max(0L, reapAfterIdleMs - warningDurationMs), reapAfterIdleMs);
    }

    /// <summary>
    /// Missing, unparsable, zero or negative values all fall back, so a setting can never disable
    /// reaping.
    /// </summary>
    private static long ParsePositive(string? value, long fallback) =>
        long.TryParse(value, out var parsed) && parsed > 0L ? parsed : fallback;
}
