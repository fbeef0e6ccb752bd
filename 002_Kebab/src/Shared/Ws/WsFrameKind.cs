namespace Kebab.Shared.Ws;

/// <summary>What a decoded websocket frame asks for: terminal input, a control message
/// (resize, ping), or nothing.</summary>
public enum WsFrameKind
{
    Pty,
    Control,
    Ignore,
}
