/*
 * Checks two shared transports. SharedFrameRing keeps a fixed number of bounded frame slots that
 * readers follow by sequence number. RingRecordReader rebuilds command records from a byte stream
 * that arrives in pieces.
 */
using System.Text;
using Kebab.Shared.Ipc;
using Kebab.Shared.Protocol;
using Xunit;

namespace Kebab.Tests.BrowserCockpits;

public class BrowserChannelTests
{
    [Fact]
    public void Frame_ring_readers_resume_at_the_oldest_frame_held_and_latest_skips_ahead()
    {
        var name = "kebab-test-frames-" + Guid.NewGuid().ToString("N");
        // Three slots of at most 16 bytes: a 17-byte frame is refused, and an empty ring reads 0.
        using var writer = SharedFrameRing.CreateProducer(name, 3, 16);
        using var reader = SharedFrameRing.OpenConsumer(name, 3, 16);
        var buffer = new byte[16];
        Assert.Equal(0, reader.TryRead(buffer));
        Assert.False(writer.TryWrite(new byte[17]));

        // Five writes into three slots leave only frames 3, 4 and 5.
        for (byte i = 1; i <= 5; i++)
            Assert.True(writer.TryWrite(new[] { i, i }));
        // Frames 1 and 2 were overwritten; the reader goes on from 3, in order.
        Assert.Equal(2, reader.TryRead(buffer));
        Assert.Equal((3, 3L), (buffer[0], reader.LastReadSeq()));
        Assert.Equal(2, reader.TryRead(buffer));
        Assert.Equal(4, buffer[0]);

        long cursor = 0;
        // TryReadLatest from cursor 0 jumps to frame 5 and moves the cursor there. A second call
        // finds nothing newer, and plain TryRead then has nothing left either.
        Assert.Equal(2, reader.TryReadLatest(buffer, ref cursor));
        Assert.Equal((5, 5L), (buffer[0], cursor));
        Assert.Equal(0, reader.TryReadLatest(buffer, ref cursor));
        Assert.Equal(0, reader.TryRead(buffer));
    }

    [Fact]
    public void Ring_records_are_rebuilt_from_arbitrary_chunks_and_a_bad_length_is_refused()
    {
        var stream = new List<byte>();
        stream.AddRange(new SharedCommand { CorrelationId = 7, Method = "Page.navigate", Params = new System.Text.Json.Nodes.JsonObject { ["url"] = "about:blank" } }.Pack());
        stream.AddRange(SharedCommand.PackRecord(0, Encoding.UTF8.GetBytes("{\"method\":\"Kebab.browserHealth\"}")));
        var reader = new RingRecordReader();
        var taken = new List<SharedCommand>();
        // Five-byte chunks split the records at arbitrary points. After each append, every whole
        // record now buffered is taken.
        foreach (var chunk in stream.Chunk(5))
        {
            reader.Append(chunk);
            while (reader.TryTake(out var id, out var body))
                taken.Add(SharedCommand.Parse(id, body));
        }
        Assert.Equal(new[] { (7, "Page.navigate"), (0, "Kebab.browserHealth") }, taken.Select(c => (c.CorrelationId, c.Method)));
        Assert.Equal("about:blank", taken[0].Params!["url"]!.GetValue<string>());

        var small = new RingRecordReader(maxBodyBytes: 4);
        small.Append(SharedCommand.PackRecord(1, new byte[5]));
        // A body larger than maxBodyBytes (5 bytes against a limit of 4) throws when it is taken.
        Assert.Throws<InvalidDataException>(() => small.TryTake(out _, out _));
    }
}
