using Kebab.Shared.Terminal;

namespace Kebab.Broker;

/// <summary>
/// What a person has typed on a terminal's input line and not yet submitted, so an AI writing
/// to the same terminal can tell it would land in the middle of someone's typing.
/// </summary>
internal sealed class HumanInputTracker
{
    private readonly object _sync = new();
    private int _length;
    private long _lastChangedMs;

    /// <summary>Typed text: printable characters grow the line, backspace shrinks it, Enter,
    /// Ctrl-C and Ctrl-U end it.</summary>
    public void ApplyText(string text, long nowMs)
    {
        if (string.IsNullOrEmpty(text)) return;
        lock (_sync)
        {
            var before = _length;
            foreach (var ch in text)
            {
                if (ch == '\r' || ch == '\n' || ch == '\x03' || ch == '\x15') _length = 0;
                else if (ch == '\x7f' || ch == '\b') _length = Math.Max(0, _length - 1);
                else if (ch == '\x1b') break;
                else if (!char.IsControl(ch)) _length++;
            }
            if (_length != before) _lastChangedMs = nowMs;
        }
    }

    /// <summary>A named key (as the key route takes them).</summary>
    public void ApplyKey(string key, long nowMs)
    {
        switch (key)
        {
            case "enter": case "return": case "ctrl+c": case "ctrl-c": case "ctrl+u": case "ctrl-u":
                ApplyText("\r", nowMs);
                break;
            case "backspace":
                ApplyText("\x7f", nowMs);
                break;
            case "space":
                ApplyText(" ", nowMs);
                break;
            default:
                if (key.Length == 1) ApplyText(key, nowMs);
                break;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            if (_length != 0) _lastChangedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _length = 0;
        }
    }

    /// <summary>
    /// "idle" with nothing typed; "typing" when the line changed within <paramref name="typingMs"/>;
    /// "paused" within <paramref name="abandonedMs"/>; "abandoned" after that.
    /// </summary>
    public HumanInputState Snapshot(long nowMs, long typingMs, long abandonedMs)
    {
        lock (_sync)
        {
            var age = nowMs - _lastChangedMs;
            return new HumanInputState
            {
                State = _length == 0 ? "idle" : age < typingMs ? "typing" : age < abandonedMs ? "paused" : "abandoned",
                Length = _length,
                LastChangedAt = _lastChangedMs == 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(_lastChangedMs).UtcDateTime.ToString("O"),
            };
        }
    }
}
