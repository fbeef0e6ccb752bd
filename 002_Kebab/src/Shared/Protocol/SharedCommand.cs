using System.Text;
using System.Text.Json.Nodes;

namespace Kebab.Shared.Protocol;

/// <summary>Names of a browser broker's per-pid channels (files in the temp folder outside Windows).</summary>
public static class IpcChannels
{
    /// <summary>Cockpit → broker commands (<see cref="SharedCommand"/> records).</summary>
    public static string CockpitInputRingName(int brokerPid) => $"kebab-broker-pid{brokerPid}-cockpit-in";

    /// <summary>Broker → cockpit answers (CdpReplyRingProtocol records).</summary>
    public static string CdpReplyRingName(int brokerPid) => $"kebab-broker-pid{brokerPid}-cdp-reply";

    /// <summary>
    /// The browser broker's start report: JSON {state, devToolsWsUrl, targetId, error}, state
    /// "starting", "ready" or "chrome_devtools_unreachable" (then error says why). The broker
    /// removes it when it ends after a start that went well.
    /// </summary>
    public static string BrowserStatusPath(int brokerPid) =>
        Path.Combine(Path.GetTempPath(), $"kebab-broker-pid{brokerPid}-browser.json");
}

/// <summary>
/// One cockpit → broker command on the input ring. Both rings carry the same record framing:
/// <code>
/// [0..4)  int32 LE correlation id (0 = no answer wanted)
/// [4..8)  int32 LE body length
/// [8..)   UTF-8 JSON body
/// </code>
/// A command's body is <c>{"method": "...", "params": {...}}</c>; method is a CDP method or a
/// <c>Kebab.*</c> pseudo-method. The broker answers a nonzero id on the reply ring with
/// CdpReplyRingProtocol.Pack(id, body), body <c>{"result": ...}</c> or <c>{"error": "..."}</c>.
/// </summary>
public sealed class SharedCommand
{
    public const int HeaderBytes = 8;

    public int CorrelationId { get; init; }
    public string Method { get; init; } = "";
    public JsonNode? Params { get; init; }

    public byte[] Pack()
    {
        var body = new JsonObject { ["method"] = Method, ["params"] = Params?.DeepClone() };
        return PackRecord(CorrelationId, Encoding.UTF8.GetBytes(body.ToJsonString()));
    }

    public static SharedCommand Parse(int correlationId, byte[] body)
    {
        var node = JsonNode.Parse(body) as JsonObject ?? throw new FormatException("command body is not a JSON object");
        return new SharedCommand
        {
            CorrelationId = correlationId,
            Method = node["method"]?.GetValue<string>() ?? "",
            Params = node["params"]?.DeepClone(),
        };
    }

    public static byte[] PackRecord(int id, byte[] body)
    {
        var record = new byte[HeaderBytes + body.Length];
        BitConverter.TryWriteBytes(record.AsSpan(0, 4), id);
        BitConverter.TryWriteBytes(record.AsSpan(4, 4), body.Length);
        if (!BitConverter.IsLittleEndian)
        {
            Array.Reverse(record, 0, 4);
            Array.Reverse(record, 4, 4);
        }
        body.CopyTo(record, HeaderBytes);
        return record;
    }
}

/// <summary>
/// Rebuilds [id][length][body] records from a byte-stream ring that hands out arbitrary chunks.
/// </summary>
public sealed class RingRecordReader
{
    private readonly int _maxBodyBytes;
    private byte[] _buffer = new byte[64 * 1024];
    private int _count;

    public RingRecordReader(int maxBodyBytes = 64 << 20)
    {
        _maxBodyBytes = maxBodyBytes;
    }

    public void Append(ReadOnlySpan<byte> chunk)
    {
        if (_count + chunk.Length > _buffer.Length)
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _count + chunk.Length));
        chunk.CopyTo(_buffer.AsSpan(_count));
        _count += chunk.Length;
    }

    /// <summary>Takes the next complete record; throws when a header announces an impossible length.</summary>
    public bool TryTake(out int id, out byte[] body)
    {
        id = 0;
        body = Array.Empty<byte>();
        if (_count < SharedCommand.HeaderBytes) return false;
        id = ReadInt32(0);
        var length = ReadInt32(4);
        if (length < 0 || length > _maxBodyBytes)
        {
            _count = 0;
            throw new InvalidDataException($"ring record length {length} out of range");
        }
        if (_count < SharedCommand.HeaderBytes + length) return false;
        body = _buffer.AsSpan(SharedCommand.HeaderBytes, length).ToArray();
        var used = SharedCommand.HeaderBytes + length;
        Buffer.BlockCopy(_buffer, used, _buffer, 0, _count - used);
        _count -= used;
        return true;
    }

    private int ReadInt32(int offset) =>
        _buffer[offset] | (_buffer[offset + 1] << 8) | (_buffer[offset + 2] << 16) | (_buffer[offset + 3] << 24);
}
