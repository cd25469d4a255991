/*
 * Exercises the AES67 path at two levels: whole engines driven over HTTP, and the receive source,
 * send sink and RTP helpers called directly. The engine test builds one graph in which senders and
 * receivers meet on multicast groups. It then reads the inspect sink, the stream list and slot
 * errors, and measures each echoed tone by counting zero crossings. The direct tests push
 * tick-sized tone blocks through a sink into a source and compare every sample. They also check
 * header parsing and 24-bit sample coding on hand-built buffers.
 */
using System.Net;
using System.Net.Sockets;
using MediaNode.Tests.Support;
using TelreLia.Io.Audio.Aes67;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Sinks;
using TelreLia.MediaNode.Sources;
using Xunit;

namespace MediaNode.Tests;

/// <summary>
/// AES67 send and receive over multicast. Run through ./test.sh, whose network namespace routes
/// 224.0.0.0/4 to loopback, so nothing leaves the machine.
/// </summary>
public sealed class Aes67Tests
{
    private static string Group() => $"239.255.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}";

    /// <summary>
    /// Two tones go to two groups on one port; each source, echoed to a port of its own, carries
    /// only its own group's tone.
    /// </summary>
    [Fact]
    public async Task ToneThroughSinkAndSource_ReachesInspect_EachSourceKeepsItsOwnGroup_ListsOneStream_AndRejectsUnicastGroup()
    {
        // Both groups share one port, while the two echo ports are separate, so each echo can only
        // carry what its own receiver heard.
        var (group, other, port, echoA, echoB) = (Group(), Group(), EngineProcess.FreeUdpPort(), EngineProcess.FreeUdpPort(), EngineProcess.FreeUdpPort());
        await using var engine = await EngineProcess.StartAsync();
        // In this graph, in-0 (the default tone) goes out on group, and in-1 hears it and feeds
        // both the inspect sink and the echo to echoA. Likewise in-3 (440 Hz) goes out on other,
        // and in-4 hears it and echoes to echoB. in-2 and out-2 use a unicast address and are
        // expected to fail.
        await engine.PostJsonAsync("/v1/graph", new
        {
            sources = new object[]
            {
                new { id = "in-0", kind = "test-tone" },
                new { id = "in-1", kind = "aes67", multicastAddress = group, port },
                new { id = "in-2", kind = "aes67", multicastAddress = "127.0.0.1", port },
                new { id = "in-3", kind = "test-tone", frequencyHz = 440 },
                new { id = "in-4", kind = "aes67", multicastAddress = other, port },
            },
            sinks = new object[]
            {
                new { id = "out-0", kind = "aes67", multicastAddress = group, port },
                new { id = "out-1", kind = "inspect" },
                new { id = "out-2", kind = "aes67", multicastAddress = "127.0.0.1", port },
                new { id = "out-3", kind = "aes67", multicastAddress = other, port },
                new { id = "out-4", kind = "aes67", multicastAddress = group, port = echoA },
                new { id = "out-5", kind = "aes67", multicastAddress = other, port = echoB },
            },
            routes = new[]
            {
                new { outputId = "out-0", audioInputId = "in-0" },
                new { outputId = "out-1", audioInputId = "in-1" },
                new { outputId = "out-3", audioInputId = "in-3" },
                new { outputId = "out-4", audioInputId = "in-1" },
                new { outputId = "out-5", audioInputId = "in-4" },
            },
        });

        // The wait needs a peak within 0.01 of the tone's 0.25 and more than 1000 samples in one
        // read.
        await engine.WaitUntilAsync(async () =>
        {
            var r = await engine.GetJsonAsync("/v1/inspect/out-1");
            // A tick's worth of stereo (about 1600 frames), not a single 1 ms packet.
            return r["hasAudio"]!.GetValue<bool>() && Math.Abs(r["audioPeak"]!.GetValue<float>() - 0.25f) < 0.01f
                   && r["audioSamples"]!.GetValue<int>() > 1000;
        }, TimeSpan.FromSeconds(15), "the tone at the inspect sink");

        var streams = (await engine.GetJsonAsync("/v1/aes67/streams"))["streams"]!.AsArray()
            .Select(s => s!["transport"]!.GetValue<string>()).ToList();
        // out-0 and in-1 both use group:port, yet that transport must appear exactly once.
        Assert.Single(streams, s => s == $"rtp://{group}:{port}");
        Assert.Equal(streams.Count, streams.Distinct().Count());

        var status = await engine.GetJsonAsync("/v1/status");
        Assert.Contains("multicast", EngineProcess.Slot(status, "sources", "in-2")!["error"]!.GetValue<string>());
        Assert.Contains("multicast", EngineProcess.Slot(status, "sinks", "out-2")!["error"]!.GetValue<string>());

        // The ranges are ±10%: about 1 kHz from the default tone, and 440 Hz giving 396 to 484. If
        // a receiver on the shared port also took the other group's packets, the mixed signal's
        // crossings would stop matching its own tone.
        Assert.InRange(await EchoedToneHzAsync(group, echoA), 900, 1100);
        Assert.InRange(await EchoedToneHzAsync(other, echoB), 396, 484);
    }

    /// <summary>Half the zero crossings per second of half a second of an echoed stream's left channel.</summary>
    private static async Task<double> EchoedToneHzAsync(string group, int port)
    {
        // A receiver of its own joins the echo group on the echo port, so it reads what the
        // engine's echo sink sends.
        await using var echo = new Aes67ReceiveSource(new SourceDefinition { Id = "echo", Kind = "aes67", MulticastAddress = group, Port = port });
        await echo.OpenAsync();
        var left = new List<float>();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // 24000 frames is half a second at 48 kHz; the 10-second deadline ends the loop early, and
        // the assertion below reports the shortfall.
        while (left.Count < 24000 && DateTime.UtcNow < deadline)
        {
            if (echo.TryGetAudio(out var got))
                left.AddRange(got!.Interleaved.Where((_, i) => i % got.Channels == 0));
            await Task.Delay(10);
        }

        Assert.True(left.Count >= 24000, $"only {left.Count} frames echoed from {group}:{port}");
        // Counts adjacent pairs whose signs differ.
        var crossings = Enumerable.Range(1, left.Count - 1).Count(i => left[i - 1] < 0 != left[i] < 0);
        // A sine crosses zero twice per period: 1000 crossings over 24000 frames (0.5 s) give 1000
        // / 2 / 0.5 = 1000 Hz. The actual count is used, since the last read can overshoot 24000.
        return crossings / 2.0 / (left.Count / 48000.0);
    }

    /// <summary>
    /// Tick-sized blocks (1600 frames, not a whole number of 48-frame packets) arrive as one
    /// unbroken stereo sine: the sender carries each block's tail, the receiver gathers packets.
    /// </summary>
    [Fact]
    public async Task SendAndReceive_GiveContinuousStereoTone()
    {
        var (group, port) = (Group(), EngineProcess.FreeUdpPort());
        // The receiver is opened before the sender so it has joined before the first packet goes
        // out; the exact counts checked below leave no room for a lost packet.
        await using var source = new Aes67ReceiveSource(new SourceDefinition { Id = "rx", Kind = "aes67", MulticastAddress = group, Port = port });
        await using var sink = new Aes67SendSink(new SinkDefinition { Id = "tx", Kind = "aes67", MulticastAddress = group, Port = port });
        await source.OpenAsync();
        await sink.OpenAsync();
        Assert.True(source.IsOpen, source.Error);
        var tone = new TestToneSource(new SourceDefinition { Id = "tone", Kind = "test-tone", FrequencyHz = 1000 });

        var received = new List<float>();
        var blocks = 0;
        for (var tick = 1; tick <= 10; tick++)
        {
            Assert.True(tone.TryGetAudio(out var frame));
            sink.SubmitAudio(frame!);
            // Frames sent so far in whole 48-frame packets, with the rest carried to the next
            // tick. Tick 1 gives 1600 / 48 = 33 packets, which is 1584 frames with 16 held back;
            // tick 3 gives exactly 4800.
            var sentFrames = tick * 1600 / 48 * 48;
            var deadline = DateTime.UtcNow.AddSeconds(2);
            // The stream is interleaved stereo, so each frame has two samples.
            while (received.Count < sentFrames * 2 && DateTime.UtcNow < deadline)
            {
                if (source.TryGetAudio(out var got))
                {
                    Assert.Equal(2, got!.Channels);
                    received.AddRange(got.Interleaved);
                    blocks++;
                }
                else
                {
                    await Task.Delay(2);
                }
            }

            // Exact equality: a lost packet or a tail sent early would both fail here.
            Assert.Equal(sentFrames * 2, received.Count);
        }

        // One stereo packet is 96 samples, and the final 31968 samples make 333 packets, so fewer
        // reads than that show several packets gathered per read.
        Assert.True(blocks < received.Count / 96, "packets were not gathered into blocks");
        for (var i = 0; i < received.Count / 2; i++)
        {
            // Index i runs across all blocks, so a phase restart or a dropped tail at a block edge
            // breaks the match; the 1e-4 tolerance covers 24-bit rounding.
            var expected = 0.25 * Math.Sin(2 * Math.PI * 1000 * i / 48000);
            Assert.InRange(received[2 * i], expected - 1e-4, expected + 1e-4);
            Assert.Equal(received[2 * i], received[2 * i + 1]);
        }
    }

    [Fact]
    public void TryParseHeader_SkipsCsrcsAndExtension_AndRejectsOtherVersions()
    {
        // A 12-byte fixed header, two 4-byte CSRCs, a 4-byte extension header, two extension words
        // and three payload bytes: 35 in all.
        var packet = new byte[12 + 8 + 4 + 8 + 3];
        RtpPacket.WriteHeader(packet, 97, 513, 70000, 0xA1B2C3D4);
        packet[0] |= 0x10 | 0x02; // X=1, CC=2
        // Byte 23 is the low byte of the extension header's 16-bit length field, which starts at
        // byte 22.
        packet[12 + 8 + 3] = 2; // extension of two 32-bit words
        Assert.True(RtpPacket.TryParseHeader(packet, out var pt, out var seq, out var ts, out var ssrc, out var offset));
        // The payload offset is 32 = 12 + 8 + 4 + 8, past the CSRCs and the extension.
        Assert.Equal((97, 513, 70000u, 0xA1B2C3D4, 32), (pt, seq, ts, ssrc, offset));

        // Only 30 of the 32 header bytes are left.
        Assert.False(RtpPacket.TryParseHeader(packet.AsSpan(0, 30), out _, out _, out _, out _, out _)); // extension cut short
        // The RTP version sits in the top two bits of the first byte, and 0x40 makes it 1; it must
        // be refused even though the 2 written above was accepted.
        packet[0] = 0x40; // version 1
        Assert.False(RtpPacket.TryParseHeader(packet, out _, out _, out _, out _, out _));
    }

    [Fact]
    public void L24_RoundTripsBigEndian_AndClampsFullScale()
    {
        var bytes = new byte[4 * 3];
        // Four samples at three bytes each: 0.5, -1, an out-of-range 2, and -0.25.
        RtpPacket.EncodeFloatsAsL24([0.5f, -1f, 2f, -0.25f], bytes);
        Assert.Equal(new byte[] { 0x40, 0x00, 0x00 }, bytes[..3]); // 0.5 → 0x400000 (rounded 2^23-1 / 2)
        // The third sample, 2, is clamped to the largest positive 24-bit value.
        Assert.Equal(new byte[] { 0x7F, 0xFF, 0xFF }, bytes[6..9]);
        var back = new float[4];
        // The decoder returns how many samples it filled.
        Assert.Equal(4, RtpPacket.DecodeL24AsFloats(bytes, back));
        Assert.InRange(back[0], 0.4999f, 0.5001f);
        Assert.InRange(back[1], -1f, -0.9999f);
        Assert.InRange(back[3], -0.2501f, -0.2499f);
    }
}
