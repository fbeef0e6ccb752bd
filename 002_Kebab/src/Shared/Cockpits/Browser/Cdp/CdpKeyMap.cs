/*
 * Turns a keyboard event's physical code and key value into the CDP `Input.dispatchKeyEvent`
 * parameters, adding the numeric virtual key code that the input strings lack. Two ordinal lookup
 * tables are built at type initialization: one keyed by physical code, one keyed by key value.
 * `Lookup` tries the code table before the key table. `BuildDispatchPayload` merges the lookup
 * result with the caller's strings, picks the event type from kind and text, and writes only the
 * fields that resolved.
 */
using System.Text.Json.Nodes;

namespace Kebab.Shared.Cockpits.Browser.Cdp;

/// <summary>
/// W3C KeyboardEvent <c>code</c> / <c>key</c> → CDP <c>Input.dispatchKeyEvent</c> descriptor
/// (<c>windowsVirtualKeyCode</c> / <c>nativeVirtualKeyCode</c>). Lets a cockpit's string-only
/// input tunnel drive CDP key events even though its wire encoding has no numeric key-code.
/// </summary>
public static class CdpKeyMap
{
    /// <summary>
    /// `KeyCode` is written into both virtual-key fields of the payload; `Code` and `Key` are the
    /// code and key strings the table entry resolves to.
    /// </summary>
    public readonly record struct KeyDef(int KeyCode, string Code, string Key);

    // Built once per process; immutable afterwards.
    private static readonly Dictionary<string, KeyDef> ByCode = BuildByCode();
    private static readonly Dictionary<string, KeyDef> ByKey = BuildByKey();

    /// <summary>
    /// Several codes share one key code: `NumpadEnter` and `Enter` both give 0x0D, left and right
    /// Shift give 0x10. Digit n gives 0x30+n, `KeyA`..`KeyZ` give 0x41 upward with a lowercase key,
    /// so `KeyC` gives 0x43 and key "c". F-keys use 0x6F+f, so F1 is 0x70 and F12 is 0x7B.
    /// </summary>
    private static Dictionary<string, KeyDef> BuildByCode()
    {
        var d = new Dictionary<string, KeyDef>(StringComparer.Ordinal);
        // Uses indexer assignment, so a repeated code replaces the earlier entry instead of
        // throwing.
        void Add(string code, int keyCode, string key) => d[code] = new KeyDef(keyCode, code, key);

        Add("Backspace", 0x08, "Backspace"); Add("Tab", 0x09, "Tab"); Add("Enter", 0x0D, "Enter");
        Add("NumpadEnter", 0x0D, "Enter"); Add("ShiftLeft", 0x10, "Shift"); Add("ShiftRight", 0x10, "Shift");
        Add("ControlLeft", 0x11, "Control"); Add("ControlRight", 0x11, "Control"); Add("AltLeft", 0x12, "Alt");
        Add("AltRight", 0x12, "Alt"); Add("Pause", 0x13, "Pause"); Add("CapsLock", 0x14, "CapsLock");
        Add("Escape", 0x1B, "Escape"); Add("Space", 0x20, " "); Add("PageUp", 0x21, "PageUp"); Add("PageDown", 0x22, "PageDown");
        Add("End", 0x23, "End"); Add("Home", 0x24, "Home"); Add("ArrowLeft", 0x25, "ArrowLeft");
        Add("ArrowUp", 0x26, "ArrowUp"); Add("ArrowRight", 0x27, "ArrowRight"); Add("ArrowDown", 0x28, "ArrowDown");
        Add("PrintScreen", 0x2C, "PrintScreen"); Add("Insert", 0x2D, "Insert"); Add("Delete", 0x2E, "Delete");
        for (var n = 0; n <= 9; n++) Add("Digit" + n, 0x30 + n, ((char)('0' + n)).ToString());
        for (var l = 0; l < 26; l++) Add("Key" + (char)('A' + l), 0x41 + l, ((char)('a' + l)).ToString());
        Add("MetaLeft", 0x5B, "Meta"); Add("MetaRight", 0x5C, "Meta"); Add("ContextMenu", 0x5D, "ContextMenu");
        // Numpad digits get 0x60+n, distinct from the top-row digits, but carry the same digit
        // string as their key.
        for (var n = 0; n <= 9; n++) Add("Numpad" + n, 0x60 + n, n.ToString());
        Add("NumpadMultiply", 0x6A, "*"); Add("NumpadAdd", 0x6B, "+"); Add("NumpadSubtract", 0x6D, "-");
        Add("NumpadDecimal", 0x6E, "."); Add("NumpadDivide", 0x6F, "/");
        for (var f = 1; f <= 12; f++) Add("F" + f, 0x6F + f, "F" + f);
        Add("Semicolon", 0xBA, ";"); Add("Equal", 0xBB, "="); Add("Comma", 0xBC, ","); Add("Minus", 0xBD, "-");
        Add("Period", 0xBE, "."); Add("Slash", 0xBF, "/"); Add("Backquote", 0xC0, "`"); Add("BracketLeft", 0xDB, "[");
        Add("Backslash", 0xDC, "\\"); Add("BracketRight", 0xDD, "]"); Add("Quote", 0xDE, "'");
        return d;
    }

    /// <summary>
    /// For keys with left and right variants, the key table picks the left code, so Shift gives
    /// `ShiftLeft`. Punctuation, numpad operators, Pause and PrintScreen have no entry here and
    /// resolve only through their code.
    /// </summary>
    private static Dictionary<string, KeyDef> BuildByKey()
    {
        var d = new Dictionary<string, KeyDef>(StringComparer.Ordinal);
        void Add(string key, int keyCode, string code) => d[key] = new KeyDef(keyCode, code, key);

        Add("Backspace", 0x08, "Backspace"); Add("Tab", 0x09, "Tab"); Add("Enter", 0x0D, "Enter");
        Add("Shift", 0x10, "ShiftLeft"); Add("Control", 0x11, "ControlLeft"); Add("Alt", 0x12, "AltLeft");
        Add("CapsLock", 0x14, "CapsLock"); Add("Escape", 0x1B, "Escape"); Add(" ", 0x20, "Space");
        Add("PageUp", 0x21, "PageUp"); Add("PageDown", 0x22, "PageDown"); Add("End", 0x23, "End"); Add("Home", 0x24, "Home");
        Add("ArrowLeft", 0x25, "ArrowLeft"); Add("ArrowUp", 0x26, "ArrowUp");
        Add("ArrowRight", 0x27, "ArrowRight"); Add("ArrowDown", 0x28, "ArrowDown");
        Add("Insert", 0x2D, "Insert"); Add("Delete", 0x2E, "Delete"); Add("Meta", 0x5B, "MetaLeft");
        Add("ContextMenu", 0x5D, "ContextMenu");
        for (var f = 1; f <= 12; f++) Add("F" + f, 0x6F + f, "F" + f);
        for (var l = 0; l < 26; l++)
        {
            var lower = (char)('a' + l);
            var upper = (char)('A' + l);
            // Both cases share key code and code but keep their own case as key, so "q" and "Q"
            // both give 0x51 and `KeyQ`.
            d[lower.ToString()] = new KeyDef(0x41 + l, "Key" + upper, lower.ToString());
            d[upper.ToString()] = new KeyDef(0x41 + l, "Key" + upper, upper.ToString());
        }
        // Digit strings always map to top-row codes, never to Numpad codes.
        for (var n = 0; n <= 9; n++) d[n.ToString()] = new KeyDef(0x30 + n, "Digit" + n, n.ToString());
        return d;
    }

    /// <summary>
    /// The key table is consulted only when code is null, empty or unknown. Matching is
    /// case-sensitive, so "keya" misses. Returns null when neither table matches.
    /// </summary>
    public static KeyDef? Lookup(string? code, string? key)
    {
        if (!string.IsNullOrEmpty(code) && ByCode.TryGetValue(code, out var byCode)) return byCode;
        if (!string.IsNullOrEmpty(key) && ByKey.TryGetValue(key, out var byKey)) return byKey;
        return null;
    }

    /// <summary>
    /// Builds a CDP <c>Input.dispatchKeyEvent</c> params object. <paramref name="kind"/> "up"
    /// yields a <c>keyUp</c>; any other kind (default "press") yields a <c>keyDown</c> when
    /// <paramref name="text"/> is given, otherwise a <c>rawKeyDown</c>. <c>code</c> is omitted
    /// when it resolves to empty. <c>text</c> is only sent on a <c>keyDown</c>.
    /// </summary>
    public static JsonObject BuildDispatchPayload(string kind, string? key, string? code, string? text, int modifiers, out string cdpType)
    {
        // A null kind counts as "press", and lowercasing makes "UP" also produce a keyUp.
        kind = (kind ?? "press").ToLowerInvariant();
        var def = Lookup(code, key);
        // The caller's key wins over the table's. For example, code `KeyA` with key "A" sends key
        // "A" with code `KeyA` and 0x41.
        var resolvedKey = !string.IsNullOrEmpty(key) ? key : def?.Key ?? "";
        // The table's code wins over the caller's. If the match came from the key table, its code
        // replaces an unknown caller code: code "Lang1" with key "x" sends `KeyX`. An unmatched
        // code passes through unchanged.
        var resolvedCode = def?.Code ?? code ?? "";
        var resolvedKeyCode = def?.KeyCode;
        var hasText = !string.IsNullOrEmpty(text);
        cdpType = kind == "up" ? "keyUp" : (hasText ? "keyDown" : "rawKeyDown");

        var obj = new JsonObject { ["type"] = cdpType, ["key"] = resolvedKey, ["modifiers"] = modifiers };
        if (!string.IsNullOrEmpty(resolvedCode)) obj["code"] = resolvedCode;
        // When neither table matched, both virtual-key fields are left out.
        if (resolvedKeyCode is not null)
        {
            obj["windowsVirtualKeyCode"] = resolvedKeyCode.Value;
            obj["nativeVirtualKeyCode"] = resolvedKeyCode.Value;
        }
        if (cdpType == "keyDown" && !string.IsNullOrEmpty(text))
        {
            obj["text"] = text;
            obj["unmodifiedText"] = text;
        }
        return obj;
    }
}
