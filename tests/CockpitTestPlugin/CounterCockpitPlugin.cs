/*
 * A test plugin with a single cockpit kind, a counter. The plugin registers the kind, the kind
 * builds an instance from the creation options, and the instance both takes "increment" input and
 * produces its own frames. Input changes one count, and each frame, whether captured once or
 * streamed, draws the count read at capture time into a small SVG. A test can therefore see an
 * input show up in the next frame.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Kebab.DalnoLor.Plugins;
using Kebab.Shared.Streaming;

namespace CockpitTestPlugin;

/// <summary>Test plugin: a "counter" cockpit whose input adds to a number its SVG frames show.</summary>
public sealed class CounterCockpitPlugin : IKebabPlugin
{
    public KebabPluginDescriptor Descriptor { get; } = new() { Id = "cockpit-test", Name = "Cockpit test" };

    public void Initialize(IKebabPluginContext context) => context.Cockpits.Register(new CounterKind());
}

public sealed class CounterKind : IKebabCockpitContribution
{
    public string Kind => "counter";
    public string DisplayName => "Counter";
    public string Description => "Counts the increments it receives.";
    /// <summary>
    /// A missing or non-integer "start" parameter makes TryParse fail, so the count begins at 0;
    /// "start" = "5" begins at 5.
    /// </summary>
    public IKebabCockpitInstance CreateInstance(CockpitCreateOptions options) =>
        new CounterInstance(options.InstanceId, int.TryParse(options.Parameters.GetValueOrDefault("start"), out var s) ? s : 0);
}

public sealed class CounterInstance : IKebabCockpitInstance, IRawFrameProducer
{
    private long _count;
    private long _seq;

    public CounterInstance(string id, long start) { InstanceId = id; _count = start; }

    public string InstanceId { get; }
    public string Kind => "counter";
    public string SourceId => InstanceId;

    /// <summary>
    /// Returns the instance itself, so every producer shares one count and one frame sequence, and
    /// disposing a producer ends nothing.
    /// </summary>
    public IRawFrameProducer CreateFrameProducer(CockpitFrameOptions options) => this;

    public Task<CockpitInputResult> HandleInputAsync(CockpitInputMessage message, CancellationToken ct)
    {
        if (message.Type != "increment")
            return Task.FromResult(new CockpitInputResult { Applied = false, ClientOpId = message.ClientOpId, Error = "unknown input: " + message.Type });
        // A payload object with "by" adds that amount, and any other payload adds 1.
        // Interlocked.Add returns the new total, which becomes Cursor: from 5, adding 3 gives 8.
        var by = message.Payload.ValueKind == JsonValueKind.Object && message.Payload.TryGetProperty("by", out var b) ? b.GetInt64() : 1;
        return Task.FromResult(new CockpitInputResult { Cursor = Interlocked.Add(ref _count, by), ClientOpId = message.ClientOpId });
    }

    public Task<RawFrame> CaptureOnceAsync(FrameRequest req, CancellationToken ct) => Task.FromResult(new RawFrame
    {
        Seq = Interlocked.Increment(ref _seq),
        CapturedAt = DateTime.UtcNow.ToString("O"),
        Width = 64,
        Height = 32,
        Codec = "svg",
        IsKeyFrame = true,
        Payload = Encoding.UTF8.GetBytes($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"32\"><text y=\"20\">{Interlocked.Read(ref _count)}</text></svg>")
    });

    public async IAsyncEnumerable<RawFrame> ReadFramesAsync(FrameRequest req, [EnumeratorCancellation] CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            yield return await CaptureOnceAsync(req, ct);
            // The wait between frames is 1000 / ClampedFps milliseconds, for example 100 ms at 10
            // fps. Cancelling during the wait makes Task.Delay throw OperationCanceledException.
            await Task.Delay(1000 / req.ClampedFps, ct);
        }
    }

    /// <summary>
    /// Counts the frames captured so far, summed over every producer, since they all share _seq.
    /// </summary>
    public FrameSourceMetrics GetMetrics() => new() { TotalFrames = Interlocked.Read(ref _seq) };
    public void RequestKeyFrame() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
