/*
 * Produces raw frames: one-shot capture, a continuous async stream, metrics, and key-frame
 * requests.
 */
namespace Kebab.Shared.Streaming;

public interface IRawFrameProducer
{
    string SourceId { get; }

    Task<RawFrame> CaptureOnceAsync(FrameRequest req, CancellationToken ct);

    IAsyncEnumerable<RawFrame> ReadFramesAsync(FrameRequest req, CancellationToken ct);

    FrameSourceMetrics GetMetrics();

    void RequestKeyFrame();
}
