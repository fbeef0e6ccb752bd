/*
 * Decides whether and when the daemon should reap a terminal, and which lifecycle state to report
 * for it. Evaluate turns each rule that applies into a candidate holding the time left before its
 * reap threshold: temporary idle time, exited-session retention, and exited temporary or
 * kill-requested terminals. The candidate with the least time left becomes the decision. When no
 * rule has a measurable clock, a temporary, kill-requested or retained exited terminal still
 * reports its thresholds with no remaining time, and anything else gets None.
 */
namespace Kebab.Broker;

internal static class TerminalRetentionPolicy
{
    internal const string RequestedKillReason = "terminal-kill-requested";

    internal static TerminalReapDecision Evaluate(
        TerminalRetentionSnapshot terminal,
        TemporaryTerminalTiming temporaryTiming,
        long exitedSessionRetentionMs,
        DateTime utcNow)
    {
        var status = terminal.Status ?? "";
        var running = string.Equals(status, "running", StringComparison.OrdinalIgnoreCase);
        var exited = string.Equals(status, "exited", StringComparison.OrdinalIgnoreCase);
        var requestedKill = string.Equals(
            terminal.ExitReason, RequestedKillReason, StringComparison.OrdinalIgnoreCase);
        // Each candidate measures an elapsed age against one pair of warn and reap thresholds.
        var candidates = new List<Candidate>(3);

        if (terminal.Temporary && terminal.IsIdle && (running || exited))
        {
            candidates.Add(Candidate.FromElapsed(
                Math.Max(0L, terminal.IdleForMs),
                temporaryTiming.WarnAfterIdleMs,
                temporaryTiming.ReapAfterIdleMs,
                "temporary-idle"));
        }

        var exitedForMs = 0L;
        var hasExitTime = exited && TryExitAgeMs(terminal.ExitAt, utcNow, out exitedForMs);
        if (hasExitTime && exitedSessionRetentionMs > 0L)
        {
            // The warning lead here is always the default 30 seconds, not the configured grace; a
            // 600000 ms retention warns from 570000 ms onward.
            var warnAfterMs = Math.Max(0L, exitedSessionRetentionMs - TemporaryTerminalPolicy.DefaultWarningDurationMs);
            candidates.Add(Candidate.FromElapsed(exitedForMs, warnAfterMs, exitedSessionRetentionMs, "exited-retention"));
        }

        // Exited temporary tabs have existing user/broker contract tests that retain them until
        // the documented idle timeout. Long-lived sessions are instead bounded by the candidate
        // above, so stale snapshots cannot leave exited agents forever while temporary tabs survive.
        if (hasExitTime && (terminal.Temporary || requestedKill))
        {
            candidates.Add(Candidate.FromElapsed(
                exitedForMs,
                temporaryTiming.WarnAfterIdleMs,
                temporaryTiming.ReapAfterIdleMs,
                requestedKill ? "requested-kill" : "temporary-exited"));
        }

        // Candidates are added in a fixed order, and strict less-than keeps the earlier one on a
        // tie, so temporary-idle wins over the exit-based rules at equal remaining time.
        if (candidates.Count > 0)
        {
            var next = candidates[0];
            for (var i = 1; i < candidates.Count; i++)
                if (candidates[i].RemainingMs < next.RemainingMs) next = candidates[i];
            return next.ToDecision();
        }

        // Reaching here means no clock applied, such as a terminal that is not idle or has a
        // missing or unparsable exit time; the decision is "active" with null remaining time but
        // still carries the thresholds.
        if (terminal.Temporary)
        {
            var reason = exited ? "temporary-exited" : "temporary-idle";
            return new TerminalReapDecision(
                "active", null, reason,
                temporaryTiming.WarnAfterIdleMs, temporaryTiming.ReapAfterIdleMs);
        }
        if (exited && requestedKill)
        {
            return new TerminalReapDecision(
                "active", null, "requested-kill",
                temporaryTiming.WarnAfterIdleMs, temporaryTiming.ReapAfterIdleMs);
        }
        if (exited && exitedSessionRetentionMs > 0L)
        {
            return new TerminalReapDecision(
                "active", null, "exited-retention",
                Math.Max(0L, exitedSessionRetentionMs - TemporaryTerminalPolicy.DefaultWarningDurationMs),
                exitedSessionRetentionMs);
        }
        return TerminalReapDecision.None;
    }

    private static bool TryExitAgeMs(string? exitAt, DateTime utcNow, out long ageMs)
    {
        ageMs = 0L;
        // Timestamps without an offset are read as UTC, and unparsable or null input yields false.
        if (!DateTimeOffset.TryParse(
                exitAt,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var exitedAt))
            return false;
        var now = new DateTimeOffset(utcNow.Kind == DateTimeKind.Utc ? utcNow : utcNow.ToUniversalTime());
        // An exit time later than now is clamped to zero age rather than going negative.
        ageMs = (long)Math.Max(0, (now - exitedAt.ToUniversalTime()).TotalMilliseconds);
        return true;
    }

    private readonly record struct Candidate(
        long RemainingMs,
        long WarnAfterMs,
        long ReapAfterMs,
        string Reason)
    {
        internal static Candidate FromElapsed(
            long elapsedMs, long warnAfterMs, long reapAfterMs, string reason) =>
            new(reapAfterMs - elapsedMs, warnAfterMs, reapAfterMs, reason);

        internal TerminalReapDecision ToDecision()
        {
            // With reap 3600000 and warn 3570000 the window is 30000 ms, so 3580000 ms elapsed
            // leaves 20000 and reads "expiring", while 3600000 or more reads "reaping" and reports
            // remaining time clamped to zero.
            var lifecycle = RemainingMs <= 0L
                ? "reaping"
                : RemainingMs <= Math.Max(0L, ReapAfterMs - WarnAfterMs) ? "expiring" : "active";
            return new TerminalReapDecision(
                lifecycle, Math.Max(0L, RemainingMs), Reason, WarnAfterMs, ReapAfterMs);
        }
    }
}
