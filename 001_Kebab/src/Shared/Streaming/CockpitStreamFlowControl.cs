/*
 * Gates outgoing sends from client text: until a message containing "latest" or "pull" turns on
 * latest mode, every send passes; afterwards each send spends a credit, held at most at one.
 */
using System;

namespace Kebab.Shared.Streaming;

public sealed class CockpitStreamFlowControl
{
    private readonly object _sync = new();
    private bool _latestMode = false;
    private int _credits = 0;

    public bool LatestMode { get { lock (_sync) return _latestMode; } }
    public int Credits { get { lock (_sync) return _credits; } }

    public void ApplyClientMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Matches substrings case-insensitively, so one message such as "pull ready" both enables
        // the mode and credits.
        if (text.IndexOf("latest", StringComparison.OrdinalIgnoreCase) >= 0 ||
            text.IndexOf("pull", StringComparison.OrdinalIgnoreCase) >= 0)
            EnableLatestMode();
        if (text.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0)
            AddCredit();
    }

    public bool TryConsumeSendPermit()
    {
        lock (_sync)
        {
            if (!_latestMode) return true;
            // In latest mode, a second send before "ready" or a returned permit is refused.
            if (_credits <= 0) return false;
            _credits--;
            return true;
        }
    }

    public void ReturnSendPermit()
    {
        lock (_sync)
        {
            // Restores the credit only up to one, so repeated returns never stack.
            if (_latestMode && _credits < 1) _credits = 1;
        }
    }

    private void EnableLatestMode()
    {
        lock (_sync) { _latestMode = true; if (_credits < 1) _credits = 1; }
    }

    private void AddCredit()
    {
        lock (_sync) { if (_latestMode && _credits < 1) _credits = 1; }
    }
}
